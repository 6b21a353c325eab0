/*
 * Asks an external conversion service to turn an office document into a preview file and returns
 * the converted bytes or an error text. The service gets a download URL so it fetches the source
 * itself, and its whole reply is buffered in memory. Errors raised by the request are caught and
 * put in Message, with Success left false.
 */
using System;
using System.IO;
using System.Net;
using Kingdee.BOS.Contracts.FileServer;
using Kingdee.BOS.FileServer.Core;
using Kingdee.BOS.FileServer.Core.Object;
using System.Web;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.BOS.FileServer.Core.Utils;
using Kingdee.BOS.Log;
using Kingdee.BOS;
using System.Linq;
using Kingdee.BOS.Core.Metadata;
using System.Collections.Concurrent;
using Kingdee.BOS.App.Data;

namespace Kingdee.BOS.FileServer.App.Core
{
    public class PreviewFileConvertService : IPreviewFileConvertService
    {
        /// <summary>
        /// 转换office文件为预览文件
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="kFile"></param>
        /// <param name="downloadUrl">预览服务器请求的URL</param>
        /// <returns></returns>
        public PreviewFileConvertResult ConvertOfficeToPreviewFile(Context ctx, KDFile kFile, string downloadUrl)
        {
            var result = new PreviewFileConvertResult();
            string url;
            try
            {
                string previewExtension = DocumentTypeHelper.GetPreviewFileExtension(kFile.suffix);
                // Example: ID "abc" with suffix ".docx" sends ext=docx; if the helper returns
                // "pdf", the filename is abc.pdf. The configured service URL must end with a
                // slash, since "api/officeToPdf" is appended directly.
                string fileName = $@"{kFile.ID}.{previewExtension}";
                //WebUrl可以自己定义方便请求下载地址，只需让预览服务器可以请求到就行。 
                url = $@"{KDConfiguration.Current.PreviewFileConvertServiceUrl}api/officeToPdf?id={kFile.ID}&ext={kFile.suffix.Trim('.')}&download_url={HttpUtility.UrlEncode(downloadUrl)}&filename={HttpUtility.UrlEncode(fileName)}&timeout=600";
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.UserAgent = @"Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1)";
                req.Headers.Add("Charsert", "UTF-8");
                // -1 is an infinite timeout, so the client waits as long as the conversion takes;
                // timeout=600 in the query string goes to the service separately.
                req.Timeout = -1;
                byte[] b = new byte[1048576];
                using (HttpWebResponse rs = (HttpWebResponse)req.GetResponse())
                {
                    using (Stream s = rs.GetResponseStream())
                    {
                        using (MemoryStream ms = new MemoryStream())
                        {
                            int size;
                            while (s != null && (size = s.Read(b, 0, b.Length)) > 0)
                            {
                                ms.Write(b, 0, size);
                            }
                            result.ContentBytes = ms.ToArray();
                            result.Success = true;
                        }
                    }
                }
            }
            catch (WebException e)
            {
                // Without a response, for example on a connection failure, the exception text
                // becomes the message; otherwise the service's error body is returned.
                if (e.Response == null)
                {
                    result.Message = e.ToString();
                    return result;
                }

                using (var errStream = e.Response.GetResponseStream())
                {
                    if (errStream == null)
                    {
                        result.Message = e.ToString();
                        return result;
                    }

                    using (var sr = new StreamReader(errStream))
                    {
                        result.Message = sr.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                result.Message = ex.ToString();
            }

            return result;
        }
    }
}

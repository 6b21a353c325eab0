-- The stand-in's own part of the data center: the comparisons the host's databases convert
-- implicitly (a char(1) flag with an integer, an integer key with the text ids of a varchar
-- table parameter), the form definitions its ORM reads, and the platform parameters.
CREATE FUNCTION STUB_CHAR_EQ_INT(CHARACTER, INTEGER) RETURNS BOOLEAN AS 'SELECT $1::TEXT = $2::TEXT' LANGUAGE SQL IMMUTABLE;
CREATE OPERATOR = (LEFTARG = CHARACTER, RIGHTARG = INTEGER, FUNCTION = STUB_CHAR_EQ_INT);
CREATE FUNCTION STUB_INT_EQ_TEXT(INTEGER, TEXT) RETURNS BOOLEAN AS 'SELECT $1::TEXT = $2' LANGUAGE SQL IMMUTABLE;
CREATE OPERATOR = (LEFTARG = INTEGER, RIGHTARG = TEXT, FUNCTION = STUB_INT_EQ_TEXT);

CREATE TABLE T_STUB_FORMMETADATA (FID VARCHAR(100) PRIMARY KEY, FXML TEXT);
CREATE TABLE T_STUB_SYSPARAM (FFORMID VARCHAR(100) PRIMARY KEY, FJSON TEXT);

INSERT INTO T_STUB_FORMMETADATA VALUES
('BOS_CloudStoragePluginBill', '<Form Id="BOS_CloudStoragePluginBill">
  <Entity Key="FBillHead" Table="T_META_STORAGESERVICE" Pk="FID" PkType="int">
    <Field Key="FCLASSNAME"/><Field Key="FKERNELXML"/><Field Key="FUSED" Type="checkbox"/>
  </Entity></Form>'),
('BOS_FileServerAdr', '<Form Id="BOS_FileServerAdr">
  <Entity Key="FBillHead" Table="T_BAS_FILESERVERINFO" Pk="FID" PkType="int">
    <Field Key="FSCHEME"/><Field Key="FFILESERVERHOST"/><Field Key="FPORT"/><Field Key="FVIRDIR"/>
    <Field Key="FUSED" Type="checkbox"/><Field Key="FENABLE" Type="checkbox"/><Field Key="FCREATEDATE"/>
  </Entity></Form>'),
('BOS_Attachment', '<Form Id="BOS_Attachment">
  <Entity Key="FBillHead" Table="T_BAS_ATTACHMENT" Pk="FID" PkType="int">
    <Field Key="FFILEID"/><Field Key="FBILLTYPE"/><Field Key="FINTERID"/><Field Key="FENTRYKEY"/><Field Key="FENTRYINTERID"/>
    <Field Key="FATTACHMENTNAME"/><Field Key="FEXTNAME"/><Field Key="FFILESTORAGE"/><Field Key="FTHUMBNAILID"/>
    <Field Key="FCREATETIME" Type="datetime"/><Field Key="FISALLOWDOWNLOAD" Type="checkbox"/>
  </Entity></Form>');

INSERT INTO T_STUB_SYSPARAM VALUES ('BOS_PlatformConfig', '{
  "UploadWhiteList": "doc,docx,xls,xlsx,ppt,pptx,pdf,txt,png,jpg,jpeg,gif,zip",
  "FileNameIllegalChar": "",
  "IsUseOtherViewService": false, "SelectedViewService": "", "OW365Extension": "",
  "OfficeWeb365Entity": [], "OtherPreviewServiceEntity": [],
  "OnlyOnceFileURL": false, "FileUrlExpiration": 300, "FileUrlMaxRequestTimes": 10,
  "IsEnableLocalResOpen": false, "SupportPicture": false, "DontVerifyDownload": false,
  "IsFullScreenOnlinePreview": false, "IsOpenUserBehaviorLog": true,
  "FlowStorageRemindDays": 7, "FlowStorageLimitedSpeed": 512
}');

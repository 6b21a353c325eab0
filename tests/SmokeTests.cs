using Xunit;
public class SmokeTests { [Fact] public void Runs() { Assert.Equal("dc01", Kingdee.BOS.FileServer.App.Core.ContextFactory.GetContext("dc01").DBId); } }

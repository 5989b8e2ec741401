namespace MetaKit.AmiPlugin.Tests
{
    public class Smoke { [Fact] public void Runs() { Assert.True(true); } }
}

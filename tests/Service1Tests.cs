using WelvaNix;
using Xunit;

namespace WelvaNix.Tests
{
    public class Service1Tests
    {
        [Fact]
        public void getTokenWithEmptyFieldIsBadRequest()
        {
            var response = new Service1().getToken("", "secret");
            Assert.Equal("400", response.Status_Code);
            Assert.Equal("Bad Request!!", response.Message);
        }
    }
}

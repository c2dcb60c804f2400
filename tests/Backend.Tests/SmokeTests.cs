using System.Threading.Tasks;
using Xunit;

namespace Backend.Tests
{
    [Collection("roles")]
    public class SmokeTests
    {
        private readonly RolesFixture _roles;
        public SmokeTests(RolesFixture roles) { _roles = roles; }

        [Fact]
        public async Task ServerAnswersAddEvent()
        {
            var body = await _roles.Post("api/Event/addevent", new { label = "smoke", pvl = "x", idoperation = "1", content = "c" });
            Assert.Contains("SigRpa.MCI.smoke", body);
        }
    }
}

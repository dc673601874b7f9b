using System.Linq;
using SolvaTec.Setup;
using Xunit;

namespace SolvaTec.Setup.Tests {
    public class ResourceTests {
        [Fact]
        public void WindowResourcesAreEmbedded() {
            var names = typeof(SetupWindow).Assembly.GetManifestResourceNames();
            foreach (var name in new[] { "Setup.Window.xaml", "Setup.Icon.png", "Setup.Brand.png" }) Assert.Contains(name, names);
        }
    }
}

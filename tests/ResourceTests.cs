/*
 * Checks that the setup assembly embeds its window markup and images, and that each code in
 * SetupText.Codes has a licence resource named Setup.Eula plus that code, whose text is non-empty
 * once trimmed.
 */
using System.IO;
using SolvaTec.Setup;
using Xunit;

namespace SolvaTec.Setup.Tests {
    public class ResourceTests {
        [Fact]
        public void WindowResourcesAreEmbedded() {
            var names = typeof(SetupText).Assembly.GetManifestResourceNames();
            foreach (var name in new[] { "Setup.Window.xaml", "Setup.Icon.png", "Setup.Brand.png" }) Assert.Contains(name, names);
        }

        [Fact]
        public void EveryLanguageHasALicence() {
            foreach (var code in SetupText.Codes)
                using (var stream = typeof(SetupText).Assembly.GetManifestResourceStream("Setup.Eula." + code)) {
                    Assert.NotNull(stream);
                    Assert.NotEmpty(new StreamReader(stream).ReadToEnd().Trim());
                }
        }
    }
}

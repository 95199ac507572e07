/*
 * Checks that every public static string property of i18n resolves to a non-empty text, then
 * spot-checks one literal text and two formatted ones. One of them is a resource looked up by a
 * key computed in UninstallOutcome.
 */
using System.Linq;
using System.Reflection;
using SellaNo.Installer;
using Xunit;

namespace FendeTor.Tests
{
    public class I18nTests
    {
        [Fact]
        public void TextsComeFromTheEmbeddedResources()
        {
            Assert.All(typeof(i18n).GetProperties(BindingFlags.Public | BindingFlags.Static).Where(p => p.PropertyType == typeof(string)),
                p => Assert.False(string.IsNullOrEmpty((string)p.GetValue(null)), p.Name));
            Assert.Equal("< Back", i18n.Wizard_BackButtonText);

            // The key is a resource name. It is resolved through ResourceManager with the class's
            // culture, then its {0} is filled.
            string key = UninstallOutcome.FinishBodyKey(UninstallOutcomeKind.Incomplete, false);
            Assert.StartsWith("darlin™ could not be removed completely.", string.Format(i18n.ResourceManager.GetString(key, i18n.Culture), "darlin™"));

            // The format takes two arguments: a file path and a line number.
            string knownHosts = string.Format(i18n.FinishErrorPage_BoltKnownHostsCorrupt, @"C:\Users\u\.ssh\known_hosts", 7);
            Assert.Contains(@"line 7 of C:\Users\u\.ssh\known_hosts", knownHosts);
        }
    }
}

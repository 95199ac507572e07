using System;

namespace FendeTor.Views.Pages.ConfigurationPage
{
    /// <summary>
    /// One Burn string variable: Get reads the engine every time (empty when the variable is
    /// absent), Set stores the value through the normaliser.
    /// </summary>
    public class WixVariableHelper
    {
        private readonly WixBootstrapper bootstrapper;
        private readonly string name;
        private readonly Func<string, string> normalise;

        public WixVariableHelper(WixBootstrapper bootstrapper, string name, Func<string, string> normalise)
        {
            this.bootstrapper = bootstrapper;
            this.name = name;
            this.normalise = normalise;
        }

        public string Get()
        {
            return bootstrapper.Engine.StringVariables.Contains(name) ? bootstrapper.Engine.StringVariables[name] : string.Empty;
        }

        public void Set(string value)
        {
            bootstrapper.Engine.StringVariables[name] = normalise(value);
        }
    }
}

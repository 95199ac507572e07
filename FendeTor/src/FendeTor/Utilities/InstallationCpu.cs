using System.Management;
#if BA
using System.Windows;
using System.Windows.Controls;
using FendeTor.Common;
using FendeTor.Utilities;
#else
using SellaNo.Installer;
#endif
using System.Security.Policy;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Principal;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Newtonsoft.Json;
using Microsoft.Win32;
using System.Windows.Media.Effects;
using SellaNo.Shared;

namespace FendeTor.Utilities
{
    internal enum InstallationCpu
    {
        Unknown,
        X86,
        X64,
        Arm,
    }
}

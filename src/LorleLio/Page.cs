using System.Windows.Forms;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Principal;

namespace LorleLio
{
    /// <summary>
    /// Pages of a setup wizard, from welcome through install and uninstall.
    /// </summary>
    enum Page { Welcome, License, Location, Install, Finish, Uninstall, Uninstalled }
}

using System.IO.Compression;
using System.Management;
using System.Net.NetworkInformation;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using Cylelix.Core;

namespace Cylelix.Windows
{
}

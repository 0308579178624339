using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

#nullable enable
#pragma warning disable CA1416
#pragma warning disable CS0649
#pragma warning disable CS8618

namespace Pelmeno.SiteForge.Services
{
    /// <summary>
    /// Recovery payload holding a file's contents, last write time and name.
    /// </summary>
    public sealed record RecoveryPayload(string Contents, DateTime LastWriteTimeUtc, string FileName);
}

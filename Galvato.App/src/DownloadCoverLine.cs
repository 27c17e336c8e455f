/*
 * Holds the download title rows shown together on one cover line.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
namespace Galvato.App;

public sealed record DownloadCoverLine(DownloadTitleRow[] Titles);

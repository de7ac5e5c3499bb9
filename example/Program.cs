/*
 * Updates the directory given as the first argument: it fetches the manifest, checks for a newer
 * version, downloads it with progress output, waits for completion, then checks again.
 */
using System;
using System.Threading;

var autoUpdate = new AutoUpdate.AutoUpdate(args[0]);
var completed = new ManualResetEventSlim();
autoUpdate.DownloadProgress += (progress, bytesReceived, bytesToDowload) =>
    Console.WriteLine($"{progress}% {bytesReceived} of {bytesToDowload} bytes");
autoUpdate.DownloadUpdateCompleted += completed.Set;

if (!autoUpdate.Init())
{
    Console.WriteLine("The update server can't be reached.");
    return 1;
}
if (!autoUpdate.CheckForUpdate())
{
    Console.WriteLine("There is no update.");
    return 0;
}
Console.WriteLine($"Bytes to download: {autoUpdate.BytesToDowload}");
autoUpdate.Update();
completed.Wait();
// If a second Init and CheckForUpdate still find an update, the downloaded files did not take
// effect.
if (autoUpdate.Init() && autoUpdate.CheckForUpdate())
{
    Console.WriteLine("The update could not be downloaded.");
    return 1;
}
Console.WriteLine("The update is installed.");
return 0;

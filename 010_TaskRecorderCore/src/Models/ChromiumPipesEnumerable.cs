/*
 * Lists the messaging pipe names for one browser type and the current user. On Windows it searches
 * the named pipe namespace, and on other systems it searches the temp directory. The search is a
 * lazy iterator, so the file system is queried again each time enumeration starts, and names
 * appear as the directory listing yields them. On non-Windows systems the names are returned with
 * the "CoreFxPipe_" file prefix removed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using TaskRecorder.Shared.Enums;
using TaskRecorder.Shared.Extensions;

namespace TaskRecorder.Core.Models;

public sealed class ChromiumPipesEnumerable : IEnumerable<string>
{
    /// <summary>
    /// On non-Windows systems, .NET named pipes are backed by socket files in the temp directory
    /// whose names start with this prefix.
    /// </summary>
    private const string PipeFilePrefix = "CoreFxPipe_";
    private const string MessagingPipeSuffix = "MessagingPipe_";

    private readonly BrowserType _browserType;

    public ChromiumPipesEnumerable(BrowserType browserType)
    {
        _browserType = browserType;
    }

    public IEnumerator<string> GetEnumerator()
    {
        string prefix;
        string searchPattern;

        if (OperatingSystem.IsWindows())
        {
            prefix = @"\\.\pipe\";
            // For a browser type Chrome and user name u, the pattern is "chromeMessagingPipe_u*",
            // and the trailing wildcard matches any suffix.
            searchPattern = _browserType.ToString().ToLower()
                            + MessagingPipeSuffix
                            + ChromiumBrowser.UserName + "*";
        }
        else
        {
            prefix = Path.GetTempPath();
            // The same pattern with the .NET socket-file prefix added, because these entries are
            // ordinary files in the temp directory.
            searchPattern = $"{PipeFilePrefix}{_browserType.ToString().ToLowerInvariant()}{MessagingPipeSuffix}{ChromiumBrowser.UserName}*";
        }

        IEnumerable<string> pipes = Directory.EnumerateFiles(prefix, searchPattern);
        foreach (var pipe in pipes)
        {
            var fileName = Path.GetFileName(pipe.AsSpan());
            // A Unix entry such as "CoreFxPipe_chromeMessagingPipe_u1" becomes
            // "chromeMessagingPipe_u1". Windows pipe names lack the prefix and are returned
            // unchanged.
            if (fileName.StartsWith(PipeFilePrefix.AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                fileName = fileName[PipeFilePrefix.Length..];
            }

            yield return fileName.ToString();
        }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        // The non-generic enumerator forwards to the typed one.
        return GetEnumerator();
    }
}

/*
 * Keeps a static list of file downloads, and Update, called each frame by AssetManagerBehaviour,
 * moves every request one step. A request goes Created, then Started, then DownloadSucceeded, then
 * Succeeded once its bytes are written to disk; a failed fetch goes to Retry or to DownloadFailed
 * and then Failed. Requests that are finished have their WWW disposed and leave the list in the
 * same Update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public static class ContentDownloader
{
    /// <summary>
    /// tryCount rises on every start, and retries continue while it is at most 3; a fourth failed
    /// try gives 4 &lt;= 3 false, so a download gets at most four attempts.
    /// </summary>
    public const int MaxRetries = 3;
    private static readonly List<ContentDownloadRequest> _requests = new List<ContentDownloadRequest>();

    /// <summary>
    /// A negative expectedSize turns off the length check.
    /// </summary>
    public static ContentDownloadRequest QueueDownload(string url, string path, long expectedSize)
    {
        var request = new ContentDownloadRequest { url = url, path = path, expectedSize = expectedSize };
        _requests.Add(request);
        return request;
    }

    public static void Update()
    {
        for (int i = 0; i < _requests.Count; ++i)
        {
            Advance(_requests[i]);
        }
        _requests.RemoveAll(req =>
        {
            // Every status ordered at or after Succeeded counts as finished, so the request is
            // dropped right after the Update that sets it.
            if (req.status < ContentDownloadRequestStatus.Succeeded) return false;
            DisposeWWW(req);
            return true;
        });
    }

    private static void Advance(ContentDownloadRequest req)
    {
        switch (req.status)
        {
            case ContentDownloadRequestStatus.Created:
            case ContentDownloadRequestStatus.Retry:
                ++req.tryCount;
                req.www = new WWW(req.url);
                req.status = ContentDownloadRequestStatus.Started;
                break;
            case ContentDownloadRequestStatus.Started:
                if (!req.www.isDone) break;
                req.error = req.www.error;
                // A response with the wrong length is treated like a network error, so it is
                // retried too: with expectedSize 100 and 90 bytes received, the error reads
                // "Expected 100 bytes, got 90".
                if (string.IsNullOrEmpty(req.error) && req.expectedSize >= 0 && req.www.bytes.Length != req.expectedSize)
                {
                    req.error = string.Format("Expected {0} bytes, got {1}", req.expectedSize, req.www.bytes.Length);
                }
                if (string.IsNullOrEmpty(req.error))
                {
                    req.status = ContentDownloadRequestStatus.DownloadSucceeded;
                    break;
                }
                // The old WWW is disposed here; Retry makes a new one on the next Update.
                DisposeWWW(req);
                req.status = req.tryCount <= MaxRetries ? ContentDownloadRequestStatus.Retry : ContentDownloadRequestStatus.DownloadFailed;
                break;
            case ContentDownloadRequestStatus.DownloadSucceeded:
                try
                {
                    // The full path is taken first, so a bare file name still yields a directory
                    // to create.
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(req.path)));
                    File.WriteAllBytes(req.path, req.www.bytes);
                    req.status = ContentDownloadRequestStatus.Succeeded;
                }
                catch (Exception ex)
                {
                    req.error = ex.Message;
                    req.status = ContentDownloadRequestStatus.Failed;
                }
                DisposeWWW(req);
                break;
            // This takes one more Update, so a caller polling the request sees DownloadFailed
            // before it becomes Failed.
            case ContentDownloadRequestStatus.DownloadFailed:
                req.status = ContentDownloadRequestStatus.Failed;
                break;
        }
    }

    private static void DisposeWWW(ContentDownloadRequest req)
    {
        if (req.www != null)
        {
            req.www.Dispose();
            req.www = null;
        }
    }
}

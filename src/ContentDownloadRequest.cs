/*
 * Tracks one download: source url, target path, expected size, status, error text, try count and
 * the internal WWW handle.
 */
using EVVONEX.Unity;
using UnityEngine;

public enum 
ContentDownloadRequestStatus
{
	Created,
	Started,
	Retry,
	DownloadFailed,
	DownloadSucceeded,
	Succeeded,
	Failed,
	Canceled
};

public class ContentDownloadRequest
{
    public string url;
    public string path;
    public long expectedSize;
    public ContentDownloadRequestStatus status;
    public string error;
    public int tryCount;
    internal WWW www;
}

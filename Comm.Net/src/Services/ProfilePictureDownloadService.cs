/*
 * Downloads profile pictures one at a time from a queue of (view model, URL) pairs. Download
 * enqueues and tries to start ProcessQueue, whose single-permit semaphore keeps one draining loop
 * at a time. For each item, a URL already in ProfilePictureCache raises ProfilePictureDownloaded
 * at once. Otherwise the image is fetched with the shared HttpClient, decoded into a Bitmap,
 * cached, and the event is raised; failures are only logged. CancelAll aborts the current request,
 * clears the queue and installs a fresh token source.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Alpha.Logging;
using Avalonia.Media.Imaging;
using Comm.Net.Caches;
using Comm.Net.ViewModels;

namespace Comm.Net.Services;

public class ProfilePictureDownloadService
{
    private readonly HttpClient _httpClient = new();
    /// <summary>
    /// Replaced by CancelAll after it cancels, so downloads started later use an uncancelled token.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource = new();
    private readonly ConcurrentQueue<(VideoViewModel, string)> _downloadQueue;
    /// <summary>
    /// One permit: at most one loop drains the queue.
    /// </summary>
    private readonly SemaphoreSlim _processingSemaphore;

    public event Action<VideoViewModel> ProfilePictureDownloaded;

    public ProfilePictureDownloadService()
    {
        _downloadQueue = [];
        _processingSemaphore = new SemaphoreSlim(1, 1);
    }

    public void Download(VideoViewModel user, string imageUrl)
    {
        Log.Debug($"Adding item to profile image download queue: {imageUrl}", nameof(Download));
        _downloadQueue.Enqueue((user, imageUrl));
        // Every enqueue tries to start the loop. If a loop is already running, this returns at
        // once.
        ProcessQueue();
    }

    /// <summary>
    /// The 1 ms wait means a second caller leaves straight away when a loop is already running, and
    /// that loop will take its item. An item enqueued just after the loop sees an empty queue and
    /// before the release is taken by a new run started after the release.
    /// </summary>
    private async void ProcessQueue()
    {
        if (!await _processingSemaphore.WaitAsync(1))
            return;

        try
        {
            // Items enqueued while a download is awaited are taken in the same run.
            while (!_downloadQueue.IsEmpty)
            {
                if (_downloadQueue.TryDequeue(out var item))
                {
                    await ProcessDownloadTask(item.Item1, item.Item2);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error("Error in processing download queue", ex, nameof(ProcessQueue));
        }
        finally
        {
            _processingSemaphore.Release();
        }

        if (!_downloadQueue.IsEmpty)
            ProcessQueue();
    }

    private async Task ProcessDownloadTask(VideoViewModel user, string imageUrl)
    {
        try
        {
            // A cache hit still raises the event, so the view model is notified without network
            // access.
            if (BaseCache.Exists(imageUrl, ProfilePictureCache.Name))
            {
                RaiseProfilePictureDownloaded(user);
                return;
            }

            Log.Debug($"Downloading profile picture: {imageUrl}", nameof(ProcessDownloadTask));
            using var response = await _httpClient.GetAsync(imageUrl, _cancellationTokenSource.Token);
            // A non-success status throws here. The catch below logs it, and no event is raised
            // for that item.
            response.EnsureSuccessStatusCode(); // Ensure HTTP response is OK

            await using var stream = await response.Content.ReadAsStreamAsync();
            ProfilePictureCache.Save(imageUrl, new Bitmap(stream));

            RaiseProfilePictureDownloaded(user);
        }
        catch (OperationCanceledException ex)
        {
            // Cancellation ends only this item. The loop continues with any items still queued.
            Log.Error("Profile picture download was cancelled", ex, nameof(ProcessDownloadTask));
        }
        catch (Exception ex)
        {
            Log.Error($"Error downloading profile picture for {imageUrl}", ex, nameof(ProcessDownloadTask));
        }
    }

    public void CancelAll()
    {
        try
        {
            Log.Debug($"Canceling all pending downloads: {_downloadQueue.Count}", nameof(CancelAll));
            // Cancel comes before Dispose so a request in flight sees the token. An item already
            // dequeued when this runs still finishes its current step.
            _cancellationTokenSource.Cancel();
            _cancellationTokenSource.Dispose();
            _downloadQueue.Clear();
            _cancellationTokenSource = new CancellationTokenSource();
        }
        catch (Exception ex)
        {
            Log.Error("Error canceling profile image download", ex, nameof(CancelAll));
        }
    }

    private void RaiseProfilePictureDownloaded(VideoViewModel user)
    {
        ProfilePictureDownloaded?.Invoke(user);
    }
}

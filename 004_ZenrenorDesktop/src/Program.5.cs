using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SkiaSharp;
using Zenrenor.App.Editor;
using Zenrenor.App.Gallery;
using Zenrenor.App.Recording;
using Zenrenor.App.Services;
using Zenrenor.App.Settings;
using Zenrenor.Capture;
using Zenrenor.Capture.Windows;
using Zenrenor.Capture.Windows.Recording;
using Zenrenor.Capture.Windows.Scrolling;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Diagnostics;
using Zenrenor.Core.Documents;
using Zenrenor.Core.Library;
using Zenrenor.Core.Recording;
using Zenrenor.Core.Rendering;
using Zenrenor.Updater;

namespace Zenrenor.Desktop
{
    internal static partial class Program
    {
        private sealed partial class UpdateCheck
        {
            internal async Task<UpdateCheckStatus> CheckForUpdatesAsync(CancellationToken cancel)
            {
                // The running version is shown as Major.Minor.Build; "?" is used when the assembly
                // has no version.
                string runningVersion = typeof(Program).Assembly.GetName().Version is { } version
                    ? $"{version.Major}.{version.Minor}.{version.Build}"
                    : "?";
                UpdateOutcome result = await UpdateService.CheckAsync(CrashLog.Write, cancel).ConfigureAwait(continueOnCapturedContext: false);
                // Applied, staged-for-exit and awaiting-consent all count as Updated for the
                // history. A version that exists but was not taken counts as Skipped.
                UpdateAttemptOutcome outcome = ((result == null) ? UpdateAttemptOutcome.Skipped : ((!result.NothingAvailable) ? ((result.Applied || result.StagedForExit || result.AwaitingConsent) ? UpdateAttemptOutcome.Updated : UpdateAttemptOutcome.Skipped) : UpdateAttemptOutcome.UpToDate));
                string rejection;
                if (result == null || result.Verdict.Rejection == UpdateRejection.None)
                {
                    rejection = null;
                }
                else
                {
                    rejection = result.Verdict.Rejection.ToString();
                }
                UpdateHistory.Record(outcome, rejection, result?.AvailableVersion);
                TimeSpan alreadyAvailable = TimeSpan.Zero;
                bool ok = result != null && !result.NothingAvailable;
                string availableVersion;
                // How long a version has been available is only tracked when an update exists and
                // its version string is non-empty; otherwise it stays zero.
                if (ok && !string.IsNullOrEmpty(availableVersion = result.AvailableVersion))
                    alreadyAvailable = RememberWhenWeFirstSaw(availableVersion);
                // Staleness is judged from 1 when an update is available and 0 when not, together
                // with how long it has been known.
                UpdateUrgency judgement = UpdateStaleness.Judge(ok ? 1 : 0, alreadyAvailable);
                UpdateCheckStatus updateCheckStatus = new UpdateCheckStatus
                {
                    RunningVersion = runningVersion,
                    UpToDate = result != null && result.NothingAvailable,
                    Lateness = judgement
                };
                updateCheckStatus.Announcement = UpdateAnnouncement.For(judgement, result?.AvailableVersion ?? string.Empty);
                string message;
                // The message follows the same precedence as the outcome: latest, applied,
                // awaiting consent, staged, then not applied.
                if (result != null)
                {
                    if (result.NothingAvailable)
                    {
                        message = "You are on the latest version (" + runningVersion + ").";
                    }
                    else if (result.Applied)
                    {
                        message = "Updated to " + result.AvailableVersion + " - it takes effect when the app restarts.";
                    }
                    else if (result.AwaitingConsent)
                    {
                        message = $"Update {result.AvailableVersion} is downloaded and checked. Choose \"Update to {result.AvailableVersion} now\" from the tray to install it, or it lands next time you start the app.";
                    }
                    else if (result.StagedForExit)
                    {
                        message = "Update " + result.AvailableVersion + " is ready - it lands when you close the app.";
                    }
                    else
                    {
                        string notApplied = result.AvailableVersion;
                        if (notApplied != null && notApplied.Length > 0)
                        {
                            message = "Version " + notApplied + " exists but was not applied: " + result.Verdict.Detail;
                        }
                        else
                        {
                            message = result.Verdict.Detail;
                        }
                    }
                }
                else
                {
                    message = "The update check did not return a result.";
                }
                updateCheckStatus.Message = message;
                return updateCheckStatus;
            }
        }

        private sealed class EditorDriveContext
        {
            public string samplePath;

            public EditorWindow window;

            public string exportPath;

            public string projectPath;

            internal void OpenSampleEditor()
            {
                SKBitmap image = DrawEditorDriveSample();
                SavePng(image, samplePath);
                CaptureDocument value = new CaptureDocument(image)
                {
                    SourcePath = samplePath
                };
                PlaceSampleMarks(value);
                window = EditorLauncher.Show(value);
                // Any save warning is answered with Save, so driven runs never wait on a dialog.
                window.ConfirmRetainedContent = _ => Task.FromResult(SaveDecision.Save);
                ExcludeFromCaptures(window);
            }

            internal async Task<bool> IsRecentStripSettledAsync()
            {
                return await Dispatcher.UIThread.InvokeAsync(() => window.RecentStripSettled);
            }

            internal bool ClickCopyButton()
            {
                // The Copy button is found by its automation name, not by its position in the
                // tree.
                Button button = window.GetVisualDescendants().OfType<Button>().FirstOrDefault(candidate => AutomationProperties.GetName(candidate) == "Copy");
                if (button == null)
                {
                    return false;
                }
                button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                return true;
            }

            internal string DescribeVisibleText()
            {
                // Non-blank text of every TextBlock, with duplicates removed, joined with " | ".
                return string.Join(" | ", (from t in from t in window.GetVisualDescendants().OfType<TextBlock>()
                                           select t.Text
                                           where !string.IsNullOrWhiteSpace(t)
                                           select t).Distinct());
            }

            internal void ExportSample()
            {
                ExportRasteriser.SaveTo(window.Session.Document, exportPath, SKEncodedImageFormat.Png, 95);
            }

            internal void SaveProject()
            {
                window.Session.Document.ProjectPath = projectPath;
                window.SaveProjectForTest();
            }

            internal Task<bool> ProjectSavedAsync()
            {
                // A project counts as saved only when the file exists and is not empty.
                return Task.FromResult(File.Exists(projectPath) && new FileInfo(projectPath).Length > 0);
            }
        }

        private sealed class GalleryDriveContext
        {
            public int failures;

            public GalleryWindow gallery;

            public LibraryIndex index;

            public string folder;

            /// <summary>
            /// Each failed check increases failures; the name is padded to 46 characters so the
            /// details line up.
            /// </summary>
            internal void Report(string name, string detail, bool ok)
            {
                if (!ok)
                {
                    failures++;
                }
                Console.WriteLine($"[{(ok ? "PASS" : "FAIL")}] {name,-46} {detail}");
            }

            internal Task<bool> HasTextAsync(string expected)
            {
                // Reads the visual tree on the UI thread and looks for an exact text match.
                return Dispatcher.UIThread.InvokeAsync(() => gallery.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == expected)).GetTask();
            }

            internal Task<bool> ShowsThreeCapturesAsync()
            {
                return HasTextAsync("3 captures");
            }

            internal Task<bool> HasThreeExportsAsync()
            {
                // Counts JPG files in all subfolders; three or more passes.
                return Task.FromResult(Directory.EnumerateFiles(folder, "*.jpg", SearchOption.AllDirectories).Count() >= 3);
            }

            internal async Task SearchAsync(string text)
            {
                await Dispatcher.UIThread.InvokeAsync(delegate
                {
                    // The search box is recognised by its watermark text. A missing box throws
                    // instead of letting the search silently do nothing.
                    TextBox searchBox = gallery.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(t => t.Watermark?.StartsWith("Search titles") ?? false);
                    if (searchBox == null)
                    {
                        throw new InvalidOperationException("The search box was not found.");
                    }
                    searchBox.Text = text;
                });
            }

            internal Task<bool> ShowsOneCaptureAsync()
            {
                return HasTextAsync("1 capture");
            }

            internal Task<bool> ShowsAllCapturesAsync()
            {
                return HasTextAsync("3 captures");
            }

            internal void CloseGallery()
            {
                gallery?.Close();
            }
        }

        private sealed class GalleryOpenContext
        {
            public ThumbnailStore thumbnails;

            public GalleryDriveContext drive;

            internal void OpenGallery()
            {
                drive.gallery = new GalleryWindow(drive.index, thumbnails, drive.folder)
                {
                    Width = 1240.0,
                    Height = 820.0
                };
                ExcludeFromCaptures(drive.gallery);
                drive.gallery.Show();
            }
        }

        private sealed class RecordingWorkerContext
        {
            public object outputGate;

            public StreamWriter writer;

            public int ending;

            public long stopAt;

            public Action stopSources;

            public RecordingSession session;

            public RecordingWorkerRequest request;

            public long heartbeat;

            public RecordingDeadline deadline;

            public RecordingFrameLoop loop;

            public RecordingAudioMonitor monitor;

            public bool warningSent;

            public int publishingStatus;

            public string audioLost;

            public string webcamLost;

            public WebcamFrame latestWebcam;

            public RecordingTarget target;

            public AppSettings settings;

            public IWebcamSource webcam;

            public int manualPause;

            /// <summary>
            /// Serialises writes so status lines from timers, callbacks and the final stop never
            /// interleave on the output stream.
            /// </summary>
            internal void PublishStatus(RecordingWorkerStatus status)
            {
                lock (outputGate)
                {
                    writer.WriteLine(JsonSerializer.Serialize(status));
                }
            }

            /// <summary>
            /// Interlocked.Exchange lets only the first caller begin stopping; later reasons from
            /// other threads are dropped. The stop time is recorded before the work starts, so
            /// Supervise can time it.
            /// </summary>
            internal void InitiateStop(string reason = null)
            {
                if (Interlocked.Exchange(ref ending, 1) != 0)
                {
                    return;
                }
                Volatile.Write(ref stopAt, Stopwatch.GetTimestamp());
                // Stopping runs off the calling thread, so a timer or device callback never blocks
                // on session shutdown.
                Task.Run(() => FinishStop(reason));
            }

            /// <summary>
            /// Always ends the process: exit code 0 when the result succeeded, 1 otherwise, even if
            /// publishing the final status throws.
            /// </summary>
            private void FinishStop(string reason)
            {
                VideoSinkResult result;
                try
                {
                    Exception cleanupFailure = null;
                    try
                    {
                        // Sources are stopped before the session so no more frames or audio arrive
                        // while it finalises. A cleanup failure is kept and added to the message
                        // instead of stopping the save.
                        stopSources?.Invoke();
                    }
                    catch (Exception ex)
                    {
                        cleanupFailure = ex;
                    }
                    // A null session means the session was never built, which is reported as a
                    // cancelled start.
                    result = session?.Stop() ?? VideoSinkResult.Fail("Recording was cancelled before it started.");
                    if (reason != null)
                    {
                        // A stop reason replaces the session's own message, so the user sees why
                        // the recording ended.
                        result = result with { Message = reason };
                    }
                    if (cleanupFailure != null)
                    {
                        result = result with { Message = result.Message + " Source cleanup failed: " + cleanupFailure.Message };
                    }
                }
                catch (Exception ex)
                {
                    result = VideoSinkResult.Fail("Recording could not be saved: " + ex.Message) with { OutputPath = request.Output };
                }
                // The output path is always the requested one, whichever branch built the result.
                result = result with { OutputPath = request.Output };
                try
                {
                    // Dispose failures are ignored so the final status is still published and the
                    // process still exits.
                    session?.Dispose();
                }
                catch (Exception)
                {
                }
                try
                {
                    PublishStatus(new RecordingWorkerStatus { Result = result });
                }
                finally
                {
                    Environment.Exit(!result.Success ? 1 : 0);
                }
            }

            /// <summary>
            /// Runs on a timer and checks in a fixed order: stop timeout, stalled controls,
            /// duration limit, stalled encoding, stalled audio, then the warning, disk space and
            /// memory. Each stop returns at once, so one tick starts at most one stop.
            /// </summary>
            internal void Supervise(object timerState)
            {
                try
                {
                    // Once a stop has begun, the only remaining job is to force an exit with code
                    // 3 if saving takes more than 25 seconds.
                    if (Volatile.Read(ref ending) != 0)
                    {
                        if (Stopwatch.GetElapsedTime(Volatile.Read(ref stopAt)) > TimeSpan.FromSeconds(25.0))
                            Environment.Exit(3);
                        return;
                    }
                    // The heartbeat is a Stopwatch timestamp refreshed by the controlling side; 15
                    // seconds with no refresh ends the recording rather than leaving it running
                    // unattended.
                    if (Stopwatch.GetElapsedTime(Volatile.Read(ref heartbeat)) > TimeSpan.FromSeconds(15.0))
                    {
                        InitiateStop("Recording stopped: its controls or application stopped responding.");
                        return;
                    }
                    if (deadline.Expired)
                    {
                        InitiateStop("Recording saved at its automatic duration limit (including pauses).");
                        return;
                    }
                    if (loop != null && loop.SinceProgress > TimeSpan.FromSeconds(20.0))
                    {
                        InitiateStop("Recording stopped: capture or encoding stopped responding.");
                        return;
                    }
                    if (monitor?.HasStalledSource ?? false)
                    {
                        InitiateStop("Recording stopped: a selected audio device stopped responding.");
                        return;
                    }
                    // The warning is published once per worker; warningSent keeps later ticks from
                    // repeating it.
                    if (!warningSent && deadline.WarnBeforeStopping)
                    {
                        warningSent = true;
                        PublishStatus(new RecordingWorkerStatus
                        {
                            // Minutes are rounded up, so 4.2 minutes left reads as "5 minutes".
                            Warning = $"Recording will stop and save in {Math.Ceiling(deadline.Remaining.TotalMinutes)} minutes."
                        });
                    }
                    if (session != null)
                    {
                        // The output folder gets exactly one trailing separator before the
                        // free-space query, whichever separator it ended with.
                        string root = Path.GetDirectoryName(request.Output).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                        if (!GetDiskFreeSpaceEx(root, out ulong freeBytesAvailable, out _, out _))
                        {
                            throw new IOException("Recording output free space could not be checked.");
                        }
                        // 268435456 bytes is 256 MB (256 * 1024 * 1024), matching the message.
                        if (freeBytesAvailable < 268435456)
                        {
                            InitiateStop("Recording stopped: less than 256 MB remains on the output drive.");
                        }
                        else
                        {
                            Process currentProcess = Process.GetCurrentProcess();
                            try
                            {
                                // 2147483648 bytes is 2 GB of private memory.
                                if (currentProcess.PrivateMemorySize64 > 2147483648L)
                                    InitiateStop("Recording stopped: recorder memory exceeded its safety limit.");
                            }
                            finally
                            {
                                currentProcess?.Dispose();
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    InitiateStop("Recording stopped: its supervision or output drive became unavailable.");
                }
            }

            internal void PublishProgress(object state)
            {
                // Re-entry guard: a timer tick that arrives while the previous publish is still
                // writing is skipped instead of queuing behind it.
                if (Interlocked.Exchange(ref publishingStatus, 1) != 0)
                {
                    return;
                }
                try
                {
                    if (Volatile.Read(ref ending) == 0 && session != null)
                    {
                        PublishStatus(new RecordingWorkerStatus
                        {
                            State = session.State,
                            Frames = session.FramesWritten,
                            ElapsedTicks = session.Elapsed.Ticks,
                            SystemLevel = monitor?.SystemAudioLevel ?? 0f,
                            MicrophoneLevel = monitor?.MicrophoneLevel ?? 0f,
                            AudioLost = Interlocked.Exchange(ref audioLost, null),
                            WebcamLost = Interlocked.Exchange(ref webcamLost, null),
                            WebcamFrame = Interlocked.Exchange(ref latestWebcam, null)
                        });
                    }
                }
                catch (Exception)
                {
                    // A failed write means the controller can no longer hear from the worker, so
                    // the recording stops.
                    InitiateStop("Recording stopped: status connection became unavailable.");
                }
                finally
                {
                    Volatile.Write(ref publishingStatus, 0);
                }
            }

            internal void StartRecording()
            {
                try
                {
                    // The platform is created before the session is built. Any failure here or
                    // during the build becomes a stop with the start error as its reason.
                    _platform = WindowsCapturePlatform.Create(true);
                    BuildLocalRecordingSession(target, settings, request.Output,
                        reason => InitiateStop(reason),
                        created => loop = created,
                        OnSessionBuilt);
                }
                catch (Exception ex)
                {
                    InitiateStop("Recording could not start: " + ex.Message);
                }
            }

            /// <summary>
            /// Called once the session exists. The ending check comes after the fields are set, so
            /// a stop that raced the start still finds the session and sources to shut down.
            /// </summary>
            private void OnSessionBuilt(RecordingSession ownedSession, Action ownedStop, RecordingAudioMonitor ownedMonitor, IWebcamSource ownedWebcam)
            {
                session = ownedSession;
                stopSources = ownedStop;
                monitor = ownedMonitor;
                webcam = ownedWebcam;
                if (request.Webcam && webcam == null)
                {
                    Interlocked.Exchange(ref webcamLost, "Selected webcam is unavailable; video recording continues without it.");
                }
                if (Volatile.Read(ref ending) != 0)
                {
                    throw new OperationCanceledException();
                }
                // A pause requested before the session existed is applied now.
                if (Volatile.Read(ref manualPause) != 0)
                {
                    session.Pause();
                }
                if (monitor != null)
                {
                    monitor.DeviceLost += OnAudioDeviceLost;
                }
                if (webcam != null)
                {
                    webcam.FrameCaptured += OnWebcamFrame;
                    webcam.DeviceLost += OnWebcamDeviceLost;
                }
            }

            private void OnAudioDeviceLost(object sender, string reason)
            {
                // A lost audio device pauses audio only; video continues and the reason is
                // reported on the next progress publish.
                session.SetAudioPaused(paused: true);
                Interlocked.Exchange(ref audioLost, reason);
            }

            private void OnWebcamFrame(object sender, WebcamFrame frame)
            {
                // Only the newest resized frame is kept; frames not yet published are overwritten.
                Interlocked.Exchange(ref latestWebcam, ResizeWebcamPreview(frame));
            }

            private void OnWebcamDeviceLost(object sender, string reason)
            {
                Interlocked.Exchange(ref webcamLost, reason);
            }
        }

        private sealed class RecordingReopenContext
        {
            public string path;

            public SnapShell shell;

            internal (int Width, int Height, int FrameCount, int FramesPerSecond)? Probe()
            {
                return ProbeRecording(path);
            }

            internal void OnProbed(Task<(int Width, int Height, int FrameCount, int FramesPerSecond)?> probe)
            {
                // The probe finishes off the UI thread, so opening the window is posted back to
                // it.
                Dispatcher.UIThread.Post(() => Open(probe));
            }

            private void Open(Task<(int Width, int Height, int FrameCount, int FramesPerSecond)?> probe)
            {
                // A faulted or empty probe shows a status message instead of opening the review
                // window. The probe gives the frame count before the frame rate; the window takes the rate first.
                if (!probe.IsFaulted && probe.Result is { } recording)
                {
                    RecordingReviewWindow.OpenForExistingFile(shell, path, recording.Width, recording.Height, recording.FramesPerSecond, recording.FrameCount, message =>
                    {
                        _gallery?.ShowStatus(message);
                    });
                    return;
                }
                _gallery?.ShowStatus("This recording could not be reopened.");
            }
        }

        private sealed class DestinationSettingsContext
        {
            public SettingsStore settings;

            internal Zenrenor.Desktop.Destinations.PrintSettings GetPrintSettings()
            {
                return new Zenrenor.Desktop.Destinations.PrintSettings
                {
                    PrinterName = settings.Current.PrinterName
                };
            }

            /// <summary>
            /// A blank or whitespace-only path returns null.
            /// </summary>
            internal string GetExternalEditorPath()
            {
                string externalEditorPath = settings.Current.ExternalEditorPath;
                if (!string.IsNullOrWhiteSpace(externalEditorPath))
                {
                    return externalEditorPath;
                }
                return null;
            }
        }

        private sealed class ScrollingCaptureContext
        {
            public ScrollingCaptureRequest request;

            public CancellationToken cancellationToken;

            internal ScrollingCapture CaptureScrolling()
            {
                ICaptureBackend backend = _platform.Backend;
                // The direction picks both the capture mode and the capture method, so they always
                // agree.
                bool horizontal = request.Direction == ScrollAxis.Horizontal;
                CaptureOptions options = CaptureOptions.Default with
                {
                    Mode = (horizontal ? CaptureMode.ScrollingHorizontal : CaptureMode.ScrollingVertical)
                };
                ScrollCaptureService scrollCaptureService = new ScrollCaptureService(backend, ScrollCaptureService.DefaultDrivers(backend, request.Region, options));
                ScrollCaptureResult scrollCaptureResult = (horizontal ? scrollCaptureService.CaptureHorizontal(request.Region, request.AnchorX, request.AnchorY, null, null, cancellationToken) : scrollCaptureService.CaptureVertical(request.Region, request.AnchorX, request.AnchorY, null, null, cancellationToken));
                ScrollingCaptureOutcome outcome;
                switch (scrollCaptureResult.Status)
                {
                    case ScrollCaptureStatus.Completed:
                        outcome = ScrollingCaptureOutcome.Completed;
                        break;
                    case ScrollCaptureStatus.Cancelled:
                        outcome = ScrollingCaptureOutcome.Cancelled;
                        break;
                    case ScrollCaptureStatus.InitialImageUnavailable:
                        outcome = ScrollingCaptureOutcome.InitialImageUnavailable;
                        break;
                    case ScrollCaptureStatus.Failed:
                        outcome = ScrollingCaptureOutcome.Failed;
                        break;
                    // Statuses this switch does not list map to Unknown instead of throwing.
                    default:
                        outcome = ScrollingCaptureOutcome.Unknown;
                        break;
                }
                return new ScrollingCapture
                {
                    Image = scrollCaptureResult.Image,
                    Outcome = outcome,
                    Message = scrollCaptureResult.Message,
                    FrameCount = scrollCaptureResult.FrameCount,
                    // Only the number of suspect seams is kept, not the seams themselves.
                    SuspectSeamCount = scrollCaptureResult.SuspectSeams.Count,
                    DriverName = scrollCaptureResult.DriverName
                };
            }
        }

        private sealed class RecordingSourcesContext
        {
            public RecordingFrameLoop frameLoop;

            public AudioMixer mixer;

            public List<WasapiAudioSource> sources;

            public WebcamCaptureSource webcam;

            public Action<string> stopped;

            public RecordingSession recordingSession;

            internal void DisposeFrameLoop()
            {
                frameLoop?.Dispose();
            }

            internal void DisposeMixer()
            {
                mixer?.Dispose();
            }

            internal void DisposeWebcam()
            {
                webcam?.Dispose();
            }

            internal void OnSourceLost(object sender, string reason)
            {
                // Any lost source calls the stopped callback with its reason.
                stopped(reason);
            }

            internal void OnAudioChunk(object sender, byte[] chunk)
            {
                recordingSession.OfferAudioChunk(chunk);
            }
        }

        private sealed partial class OverlayTimingRun
        {
            public bool Warm;

            public int Trials;

            public string ReportPath;
        }
    }
}

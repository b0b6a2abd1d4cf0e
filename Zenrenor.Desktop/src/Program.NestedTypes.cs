/*
 * Nested helper classes of Program that hold state for lambdas and callbacks, each grouping the
 * fields one workflow needs. UpdateCheck turns one update-service result into a status with a
 * message, and records that result in the update history. The editor and gallery contexts open
 * real windows, act on them through the visual tree on the UI thread, and report PASS/FAIL lines.
 * RecordingWorkerContext is the core of a recording worker process: progress and supervision
 * callbacks share its fields through Interlocked and Volatile, and every stop path runs through
 * InitiateStop, which ends the process. The remaining contexts reopen a probed recording, read
 * destination settings, run a scrolling capture, and forward recording-source events.
 */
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
            /// <summary>
            /// Calls the update service once, then builds an UpdateCheckStatus from the result. A
            /// null result counts as a skipped attempt, and the message then says no result came
            /// back.
            /// </summary>
            internal async Task<UpdateCheckStatus> CheckForUpdatesAsync(CancellationToken cancel)
            {
                string runningVersion = typeof(Program).Assembly.GetName().Version is { } version
                    ? $"{version.Major}.{version.Minor}.{version.Build}"
                    : "?";
                UpdateOutcome result = await UpdateService.CheckAsync(CrashLog.Write, cancel).ConfigureAwait(continueOnCapturedContext: false);
                // Maps the result to a history outcome. Null is Skipped, and NothingAvailable is
                // UpToDate. An applied, staged or consent-awaiting update is Updated. Any other
                // available-but-unused result is Skipped.
                UpdateAttemptOutcome outcome = ((result == null) ? UpdateAttemptOutcome.Skipped : ((!result.NothingAvailable) ? ((result.Applied || result.StagedForExit || result.AwaitingConsent) ? UpdateAttemptOutcome.Updated : UpdateAttemptOutcome.Skipped) : UpdateAttemptOutcome.UpToDate));
                string rejection;
                // The rejection text is stored only when there is a real rejection. A missing
                // result or UpdateRejection.None both record null.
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
                // The first-seen time is remembered only when a newer version exists and its name
                // is non-empty. Otherwise the staleness judgement gets TimeSpan.Zero.
                if (ok && !string.IsNullOrEmpty(availableVersion = result.AvailableVersion))
                    alreadyAvailable = RememberWhenWeFirstSaw(availableVersion);
                // Passes 1 when an update is available and 0 otherwise, together with how long
                // that version has been known. The judgement sets both Lateness and the
                // announcement.
                UpdateUrgency judgement = UpdateStaleness.Judge(ok ? 1 : 0, alreadyAvailable);
                UpdateCheckStatus updateCheckStatus = new UpdateCheckStatus
                {
                    RunningVersion = runningVersion,
                    UpToDate = result != null && result.NothingAvailable,
                    Lateness = judgement
                };
                // A missing version name becomes an empty string, so the announcement never
                // receives null.
                updateCheckStatus.Announcement = UpdateAnnouncement.For(judgement, result?.AvailableVersion ?? string.Empty);
                string message;
                if (result != null)
                {
                    // The checks run in this order: NothingAvailable, Applied, AwaitingConsent,
                    // StagedForExit. A result with several flags set gets the message of the first
                    // one that matches.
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
                        // This branch covers a version that was found but not installed. The
                        // verdict detail explains why, and it is the whole message when no version
                        // name is present.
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

        /// <summary>
        /// Drives one editor window through a fixed sequence. It opens a sample, checks the recent
        /// strip, clicks Copy, reads the visible text, exports, and saves a project. The path
        /// fields must be set before the matching method is called.
        /// </summary>
        private sealed class EditorDriveContext
        {
            public string SamplePath;

            public EditorWindow Window;

            public string ExportPath;

            public string ProjectPath;

            /// <summary>
            /// The sample is written to SamplePath before the document is built, so its SourcePath
            /// names a file that exists. The save-confirmation callback always answers Save, so
            /// closing the window never waits for a person.
            /// </summary>
            internal void OpenSampleEditor()
            {
                SKBitmap image = DrawEditorDriveSample();
                SavePng(image, SamplePath);
                CaptureDocument value = new CaptureDocument(image)
                {
                    SourcePath = SamplePath
                };
                PlaceSampleMarks(value);
                Window = EditorLauncher.Show(value);
                Window.ConfirmRetainedContent = _ => Task.FromResult(SaveDecision.Save);
                ExcludeFromCaptures(Window);
            }

            internal async Task<bool> IsRecentStripSettledAsync()
            {
                // The strip flag is read on the UI thread because it belongs to the window.
                return await Dispatcher.UIThread.InvokeAsync(() => Window.RecentStripSettled);
            }

            internal bool ClickCopyButton()
            {
                // Finds the Copy button by its automation name rather than by its type or
                // position. Returns false when no descendant has that name, and then nothing is
                // clicked.
                Button button = Window.GetVisualDescendants().OfType<Button>().FirstOrDefault(candidate => AutomationProperties.GetName(candidate) == "Copy");
                if (button == null)
                {
                    return false;
                }
                // Raises the routed Click event directly, which runs the same handlers as a user
                // click.
                button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                return true;
            }

            internal string DescribeVisibleText()
            {
                // Collects the text of every TextBlock under the window, drops blank ones and
                // duplicates, and joins the rest with " | ". Two blocks showing "Copy" and "Save"
                // give "Copy | Save".
                return string.Join(" | ", (from t in from t in Window.GetVisualDescendants().OfType<TextBlock>()
                                           select t.Text
                                           where !string.IsNullOrWhiteSpace(t)
                                           select t).Distinct());
            }

            internal void ExportSample()
            {
                // Exports the current session document, marks included, as a PNG at quality 95,
                // bypassing any export dialog.
                ExportRasteriser.SaveTo(Window.Session.Document, ExportPath, SKEncodedImageFormat.Png, 95);
            }

            internal void SaveProject()
            {
                // The project path is set on the document before saving, so the save writes to
                // ProjectPath.
                Window.Session.Document.ProjectPath = ProjectPath;
                Window.SaveProjectForTest();
            }

            internal Task<bool> ProjectSavedAsync()
            {
                // Counts the project as saved only if the file exists and is larger than zero
                // bytes. An empty file fails.
                return Task.FromResult(File.Exists(ProjectPath) && new FileInfo(ProjectPath).Length > 0);
            }
        }

        /// <summary>
        /// Shared state for the gallery checks. Failures counts failed checks, and Folder is the
        /// library folder that is scanned for exports.
        /// </summary>
        private sealed class GalleryDriveContext
        {
            public int Failures;

            public GalleryWindow Gallery;

            public LibraryIndex Index;

            public string Folder;

            /// <summary>
            /// Each failed check increases Failures; the name is padded to 46 characters so the
            /// details line up.
            /// </summary>
            internal void Report(string name, string detail, bool ok)
            {
                if (!ok)
                {
                    Failures++;
                }
                Console.WriteLine($"[{(ok ? "PASS" : "FAIL")}] {name,-46} {detail}");
            }

            internal Task<bool> HasTextAsync(string expected)
            {
                // Searches the gallery's visual tree on the UI thread for a TextBlock whose text
                // equals the expected string exactly. "1 capture" does not match "1 captures".
                return Dispatcher.UIThread.InvokeAsync(() => Gallery.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == expected)).GetTask();
            }

            internal Task<bool> ShowsThreeCapturesAsync()
            {
                return HasTextAsync("3 captures");
            }

            internal Task<bool> HasThreeExportsAsync()
            {
                // Counts .jpg files anywhere under Folder, subfolders included. Three or more
                // passes, so extra files do not fail the check.
                return Task.FromResult(Directory.EnumerateFiles(Folder, "*.jpg", SearchOption.AllDirectories).Count() >= 3);
            }

            internal async Task SearchAsync(string text)
            {
                await Dispatcher.UIThread.InvokeAsync(delegate
                {
                    // Finds the search box by the start of its watermark text. A missing box
                    // throws inside the UI-thread call, so the awaiting caller gets the exception.
                    TextBox searchBox = Gallery.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(t => t.Watermark?.StartsWith("Search titles") ?? false);
                    if (searchBox == null)
                    {
                        throw new InvalidOperationException("The search box was not found.");
                    }
                    // Setting Text directly is how the search is typed in. The count checks that
                    // follow depend on the gallery filtering on this text.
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
                // The null-conditional lets this run even if the gallery was never opened.
                Gallery?.Close();
            }
        }

        private sealed class GalleryOpenContext
        {
            public ThumbnailStore Thumbnails;

            public GalleryDriveContext Drive;

            /// <summary>
            /// Builds the gallery from the drive context's index and folder and stores it on that
            /// context. Later checks look it up there, so OpenGallery must run before them.
            /// </summary>
            internal void OpenGallery()
            {
                Drive.Gallery = new GalleryWindow(Drive.Index, Thumbnails, Drive.Folder)
                {
                    Width = 1240.0,
                    Height = 820.0
                };
                // Keeps the window out of screen captures before it is shown.
                ExcludeFromCaptures(Drive.Gallery);
                Drive.Gallery.Show();
            }
        }

        /// <summary>
        /// State shared by one recording worker's threads: its timers, the capture callbacks, and
        /// the stop path. Ending is 0 until a stop begins and then stays 1. StopAt and Heartbeat
        /// hold Stopwatch timestamps. AudioLost, WebcamLost and LatestWebcam are one-shot slots
        /// that the next progress message empties.
        /// </summary>
        private sealed class RecordingWorkerContext
        {
            public object OutputGate;

            public StreamWriter Writer;

            public int Ending;

            public long StopAt;

            public Action StopSources;

            public RecordingSession Session;

            public RecordingWorkerRequest Request;

            public long Heartbeat;

            public RecordingDeadline Deadline;

            public RecordingFrameLoop Loop;

            public RecordingAudioMonitor Monitor;

            public bool WarningSent;

            public int PublishingStatus;

            public string AudioLost;

            public string WebcamLost;

            public WebcamFrame LatestWebcam;

            public RecordingTarget Target;

            public AppSettings Settings;

            public IWebcamSource Webcam;

            public int ManualPause;

            internal void PublishStatus(RecordingWorkerStatus status)
            {
                // Each status goes out as one JSON line. The lock stops two threads from
                // interleaving their lines on the shared writer.
                lock (OutputGate)
                {
                    Writer.WriteLine(JsonSerializer.Serialize(status));
                }
            }

            internal void InitiateStop(string reason = null)
            {
                // Only the first caller gets past this exchange, so the first reason given is the
                // one reported and later stop requests are ignored.
                if (Interlocked.Exchange(ref Ending, 1) != 0)
                {
                    return;
                }
                // The stop time is stored before the work begins, so Supervise can measure how
                // long the stop is taking.
                Volatile.Write(ref StopAt, Stopwatch.GetTimestamp());
                // The teardown runs on the thread pool, so a timer or device callback that asks
                // for a stop is not blocked by it.
                Task.Run(() => FinishStop(reason));
            }

            /// <summary>
            /// Finishes the recording and ends the process. Stopping the sources comes first so no
            /// more frames or audio reach the session. The session then stops to produce the
            /// result, which is published as a final status. The exit code is 0 on success and 1
            /// otherwise.
            /// </summary>
            private void FinishStop(string reason)
            {
                VideoSinkResult result;
                try
                {
                    Exception cleanupFailure = null;
                    try
                    {
                        StopSources?.Invoke();
                    }
                    catch (Exception ex)
                    {
                        cleanupFailure = ex;
                    }
                    // With no session, for example when the stop came while the session was still
                    // being built, the result is a failure saying recording was cancelled.
                    result = Session?.Stop() ?? VideoSinkResult.Fail("Recording was cancelled before it started.");
                    if (reason != null)
                    {
                        // A stop reason replaces the session's own message. A cleanup failure is
                        // then added to whichever message remains.
                        result = result with { Message = reason };
                    }
                    if (cleanupFailure != null)
                    {
                        result = result with { Message = result.Message + " Source cleanup failed: " + cleanupFailure.Message };
                    }
                }
                catch (Exception ex)
                {
                    // If stopping itself throws, the worker still reports a failed result instead
                    // of exiting silently.
                    result = VideoSinkResult.Fail("Recording could not be saved: " + ex.Message) with { OutputPath = Request.Output };
                }
                result = result with { OutputPath = Request.Output };
                try
                {
                    // A failure while disposing is ignored so that the result is still published.
                    Session?.Dispose();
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
                    // The exit sits in finally, so the process ends even if writing the final
                    // status throws.
                    Environment.Exit(!result.Success ? 1 : 0);
                }
            }

            /// <summary>
            /// Runs the periodic safety checks. Each one that trips gives its own reason through
            /// InitiateStop. Any exception in the checks also stops the recording.
            /// </summary>
            internal void Supervise(object timerState)
            {
                try
                {
                    if (Volatile.Read(ref Ending) != 0)
                    {
                        // Once a stop has begun, supervision only watches the stop itself.
                        // Teardown lasting more than 25 seconds forces exit code 3.
                        if (Stopwatch.GetElapsedTime(Volatile.Read(ref StopAt)) > TimeSpan.FromSeconds(25.0))
                            Environment.Exit(3);
                        return;
                    }
                    // No heartbeat for 15 seconds stops the recording. Heartbeat is never updated
                    // in this class.
                    if (Stopwatch.GetElapsedTime(Volatile.Read(ref Heartbeat)) > TimeSpan.FromSeconds(15.0))
                    {
                        InitiateStop("Recording stopped: its controls or application stopped responding.");
                        return;
                    }
                    if (Deadline.Expired)
                    {
                        InitiateStop("Recording saved at its automatic duration limit (including pauses).");
                        return;
                    }
                    // A frame loop that has made no progress for 20 seconds counts as stuck
                    // capture or encoding.
                    if (Loop != null && Loop.SinceProgress > TimeSpan.FromSeconds(20.0))
                    {
                        InitiateStop("Recording stopped: capture or encoding stopped responding.");
                        return;
                    }
                    if (Monitor?.HasStalledSource ?? false)
                    {
                        InitiateStop("Recording stopped: a selected audio device stopped responding.");
                        return;
                    }
                    // The warning is published once per worker; WarningSent keeps later ticks from
                    // repeating it.
                    if (!WarningSent && Deadline.WarnBeforeStopping)
                    {
                        WarningSent = true;
                        PublishStatus(new RecordingWorkerStatus
                        {
                            Warning = $"Recording will stop and save in {Math.Ceiling(Deadline.Remaining.TotalMinutes)} minutes."
                        });
                    }
                    if (Session != null)
                    {
                        // Reduces the output path to its directory with exactly one trailing
                        // separator. "C:\rec\a.mp4" becomes "C:\rec\". The free-space query takes
                        // a directory, not a file.
                        string root = Path.GetDirectoryName(Request.Output).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                        // When the free space cannot be read, the throw sends control to the catch
                        // below, which stops the recording.
                        if (!GetDiskFreeSpaceEx(root, out ulong freeBytesAvailable, out _, out _))
                        {
                            throw new IOException("Recording output free space could not be checked.");
                        }
                        // 268435456 bytes is 256 MB. Memory is checked only while the drive has at
                        // least that much free.
                        if (freeBytesAvailable < 268435456)
                        {
                            InitiateStop("Recording stopped: less than 256 MB remains on the output drive.");
                        }
                        else
                        {
                            Process currentProcess = Process.GetCurrentProcess();
                            try
                            {
                                // 2147483648 bytes is 2 GiB of private memory for the worker
                                // process.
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

            /// <summary>
            /// Sends one progress status per tick. The PublishingStatus flag makes a tick that
            /// overlaps a slower earlier one skip instead of queueing.
            /// </summary>
            internal void PublishProgress(object state)
            {
                if (Interlocked.Exchange(ref PublishingStatus, 1) != 0)
                {
                    return;
                }
                try
                {
                    // Nothing is sent once a stop has begun, or before a session exists.
                    if (Volatile.Read(ref Ending) == 0 && Session != null)
                    {
                        PublishStatus(new RecordingWorkerStatus
                        {
                            State = Session.State,
                            Frames = Session.FramesWritten,
                            ElapsedTicks = Session.Elapsed.Ticks,
                            SystemLevel = Monitor?.SystemAudioLevel ?? 0f,
                            MicrophoneLevel = Monitor?.MicrophoneLevel ?? 0f,
                            AudioLost = Interlocked.Exchange(ref AudioLost, null),
                            WebcamLost = Interlocked.Exchange(ref WebcamLost, null),
                            WebcamFrame = Interlocked.Exchange(ref LatestWebcam, null)
                        });
                    }
                }
                catch (Exception)
                {
                    // A failure to write the status means the parent can no longer be told
                    // anything, so the recording stops.
                    InitiateStop("Recording stopped: status connection became unavailable.");
                }
                finally
                {
                    // The flag is cleared in finally so one failed tick cannot block every later
                    // one.
                    Volatile.Write(ref PublishingStatus, 0);
                }
            }

            /// <summary>
            /// Creates the capture platform and builds the session. The callbacks route source
            /// failures to InitiateStop, save the frame loop for stall checks, and hand the
            /// finished parts to OnSessionBuilt. Any failure while building stops the worker with
            /// the error text.
            /// </summary>
            internal void StartRecording()
            {
                try
                {
                    _platform = WindowsCapturePlatform.Create(true);
                    BuildLocalRecordingSession(Target, Settings, Request.Output,
                        reason => InitiateStop(reason),
                        created => Loop = created,
                        OnSessionBuilt);
                }
                catch (Exception ex)
                {
                    InitiateStop("Recording could not start: " + ex.Message);
                }
            }

            /// <summary>
            /// Takes ownership of the built parts. They are stored before the Ending check, so a
            /// stop that raced the build can still stop and dispose them through FinishStop.
            /// </summary>
            private void OnSessionBuilt(RecordingSession ownedSession, Action ownedStop, RecordingAudioMonitor ownedMonitor, IWebcamSource ownedWebcam)
            {
                Session = ownedSession;
                StopSources = ownedStop;
                Monitor = ownedMonitor;
                Webcam = ownedWebcam;
                // A requested webcam that could not be opened is reported once, and recording goes
                // on without it.
                if (Request.Webcam && Webcam == null)
                {
                    Interlocked.Exchange(ref WebcamLost, "Selected webcam is unavailable; video recording continues without it.");
                }
                if (Volatile.Read(ref Ending) != 0)
                {
                    // If a stop began during the build, this throws before any event handlers are
                    // attached.
                    throw new OperationCanceledException();
                }
                // A pause requested before the session existed is applied now.
                if (Volatile.Read(ref ManualPause) != 0)
                {
                    Session.Pause();
                }
                if (Monitor != null)
                {
                    Monitor.DeviceLost += OnAudioDeviceLost;
                }
                if (Webcam != null)
                {
                    Webcam.FrameCaptured += OnWebcamFrame;
                    Webcam.DeviceLost += OnWebcamDeviceLost;
                }
            }

            private void OnAudioDeviceLost(object sender, string reason)
            {
                // A lost audio device pauses only the audio, so video keeps recording. The reason
                // waits for the next progress message.
                Session.SetAudioPaused(paused: true);
                Interlocked.Exchange(ref AudioLost, reason);
            }

            private void OnWebcamFrame(object sender, WebcamFrame frame)
            {
                // Only the newest resized preview frame is kept. Frames not yet sent are replaced.
                Interlocked.Exchange(ref LatestWebcam, ResizeWebcamPreview(frame));
            }

            private void OnWebcamDeviceLost(object sender, string reason)
            {
                Interlocked.Exchange(ref WebcamLost, reason);
            }
        }

        private sealed class RecordingReopenContext
        {
            public string RecordingPath;

            public SnapShell Shell;

            internal (int Width, int Height, int FrameCount, int FramesPerSecond)? Probe()
            {
                return ProbeRecording(RecordingPath);
            }

            internal void OnProbed(Task<(int Width, int Height, int FrameCount, int FramesPerSecond)?> probe)
            {
                Dispatcher.UIThread.Post(() => Open(probe));
            }

            /// <summary>
            /// Runs on the UI thread after the probe finishes. A faulted probe or a null result
            /// shows a status message instead of opening the review window.
            /// </summary>
            private void Open(Task<(int Width, int Height, int FrameCount, int FramesPerSecond)?> probe)
            {
                // A faulted or empty probe shows a status message instead of opening the review
                // window. The probe gives the frame count before the frame rate; the window takes the rate first.
                if (!probe.IsFaulted && probe.Result is { } recording)
                {
                    RecordingReviewWindow.OpenForExistingFile(Shell, RecordingPath, recording.Width, recording.Height, recording.FramesPerSecond, recording.FrameCount, message =>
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
            public SettingsStore Settings;

            internal Zenrenor.Desktop.Destinations.PrintSettings GetPrintSettings()
            {
                return new Zenrenor.Desktop.Destinations.PrintSettings
                {
                    PrinterName = Settings.Current.PrinterName
                };
            }

            internal string GetExternalEditorPath()
            {
                // A blank or whitespace-only setting is returned as null, so callers only test for
                // null.
                string externalEditorPath = Settings.Current.ExternalEditorPath;
                if (!string.IsNullOrWhiteSpace(externalEditorPath))
                {
                    return externalEditorPath;
                }
                return null;
            }
        }

        private sealed class ScrollingCaptureContext
        {
            public ScrollingCaptureRequest Request;

            public CancellationToken CancellationToken;

            /// <summary>
            /// Runs one scrolling capture of the requested region along the requested axis. It uses
            /// the static _platform backend, so the platform must already exist. The service's
            /// status is mapped to the app's outcome enum, and a status not listed becomes Unknown.
            /// </summary>
            internal ScrollingCapture CaptureScrolling()
            {
                ICaptureBackend backend = _platform.Backend;
                bool horizontal = Request.Direction == ScrollAxis.Horizontal;
                // The capture mode follows the direction, so the drivers chosen by DefaultDrivers
                // match the axis being scrolled.
                CaptureOptions options = CaptureOptions.Default with
                {
                    Mode = (horizontal ? CaptureMode.ScrollingHorizontal : CaptureMode.ScrollingVertical)
                };
                ScrollCaptureService scrollCaptureService = new ScrollCaptureService(backend, ScrollCaptureService.DefaultDrivers(backend, Request.Region, options));
                ScrollCaptureResult scrollCaptureResult = (horizontal ? scrollCaptureService.CaptureHorizontal(Request.Region, Request.AnchorX, Request.AnchorY, null, null, CancellationToken) : scrollCaptureService.CaptureVertical(Request.Region, Request.AnchorX, Request.AnchorY, null, null, CancellationToken));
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
                    SuspectSeamCount = scrollCaptureResult.SuspectSeams.Count,
                    DriverName = scrollCaptureResult.DriverName
                };
            }
        }

        /// <summary>
        /// Holds the recording sources so that teardown and event handlers can reach them. Each
        /// dispose method tolerates a source that was never created.
        /// </summary>
        private sealed class RecordingSourcesContext
        {
            public RecordingFrameLoop FrameLoop;

            public AudioMixer Mixer;

            public List<WasapiAudioSource> Sources;

            public WebcamCaptureSource Webcam;

            public Action<string> Stopped;

            public RecordingSession RecordingSession;

            internal void DisposeFrameLoop()
            {
                FrameLoop?.Dispose();
            }

            internal void DisposeMixer()
            {
                Mixer?.Dispose();
            }

            internal void DisposeWebcam()
            {
                Webcam?.Dispose();
            }

            internal void OnSourceLost(object sender, string reason)
            {
                // A lost source goes to the Stopped callback, which decides how the recording
                // ends.
                Stopped(reason);
            }

            internal void OnAudioChunk(object sender, byte[] chunk)
            {
                // Each audio chunk is passed straight to the session.
                RecordingSession.OfferAudioChunk(chunk);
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

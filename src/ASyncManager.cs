/*
 * Runs a background thread that drains the on-disk queue of StorageSetting items to the server.
 * The constructor starts the thread at once. Each pass calls uploadIsReady, which checks network,
 * login, offline mode, the nextUpload deadline and the queue count, and if all pass calls
 * processUploads. The thread then waits on readyToRun until nextUpload or until it is signalled.
 * start() pushes the deadline forward and wakes the thread, and Shutdown stops and joins it. Both
 * threads share nextUpload: failures move it 10 or 60 seconds ahead, and an empty queue sets it
 * into the past so the thread sleeps until signalled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Reflection;

using Ixtelin.Emily.Common;

namespace Ixtelin.Storage {
    public class ASyncManager {
        #region Instrumentation
        private static readonly ILogger _logger = new Log4netLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        private Thread _mainThread;
        /// <summary>
        /// Wakes the worker before its timeout. As an AutoResetEvent, a Set that arrives while the
        /// worker is busy stays pending, so its next WaitOne returns at once.
        /// </summary>
        private AutoResetEvent readyToRun { get; set; }
        /// <summary>
        /// Set at the end of every processing pass, whether items were uploaded, none were found or
        /// an exception was caught.
        /// </summary>
        private AutoResetEvent flushComplete { get; set; }
        private bool keepRunning { get; set; }
        private bool runAsyncManager { get; set; }
        private bool runAsyncSave { get; set; }
        private int timerAsyncSave { get; set; }
        /// <summary>
        /// Earliest time the worker may upload. A past value lets the next pass upload, and it also
        /// makes the wait in Execute have no timeout.
        /// </summary>
        private DateTime nextUpload { get; set; }

        public ASyncManager(Storage_Project project) {
            runAsyncManager = true;
            runAsyncSave = true;
            timerAsyncSave = StorageSettings.Default.ASyncUploadDelay;
            // Set to now so the first pass, which starts inside this constructor, may upload
            // whatever is already queued without waiting for start().
            nextUpload = DateTime.Now;

            if (runAsyncManager) {
                readyToRun = new AutoResetEvent(false);
                flushComplete = new AutoResetEvent(false);
                keepRunning = true;
                readyToRun.Reset();
                _mainThread = new Thread(Execute);
                _mainThread.Name = string.Format("SyncManager::{0}", Process.GetCurrentProcess().Id);
                _mainThread.Start();
            } else {
                _mainThread = null;
            }
        }

        public void Shutdown()
        {
            if (_mainThread != null)
            {
                //  Tell thread to terminate
                _logger.Debug("SyncManager::Shutdown request");
                // stop clears keepRunning before it signals, so the woken loop sees the flag and
                // exits. Join then blocks until any upload pass in progress has finished.
                stop();

                //  wait for thread to terminate
                _mainThread.Join();
                _logger.Debug("SyncManager::Shutdown complete");
            }
        }

        public void start() {
            // Each call replaces the deadline. With ASyncUploadDelay 5000, calls at t=0 and t=3 s
            // leave it at t=8 s, because the woken thread finds the deadline not reached and waits
            // about 5000 ms again.
            nextUpload = DateTime.Now.AddMilliseconds(timerAsyncSave);
            _logger.Debug("SyncManager::Start Upload {0:HH:mm:ss.fff}", nextUpload);
            readyToRun.Set();
        }

        private void stop() {
            keepRunning = false;
            readyToRun.Set();
        }

        private void Execute() {
            while (keepRunning) {
                try {
                    // After a successful pass nextUpload is left unchanged in the past. The
                    // computed wait below is then zero or less, so the thread waits until start or
                    // stop signals it.
                    if (uploadIsReady()) {
                        processUploads();
                    }
                    if (keepRunning) {
                        // A deadline already passed gives zero or less, and the thread then waits
                        // with no timeout until it is signalled. Rounded up, so a wait that ends a
                        // fraction of a millisecond early waits once more instead of sleeping.
                        int msToWait = (int)Math.Ceiling(nextUpload.Subtract(DateTime.Now).TotalMilliseconds);
                        if (msToWait > 0) {
                            _logger.Debug("SyncManager::WaitOne-{0}", msToWait);
                            readyToRun.WaitOne(msToWait);
                        }
                        else {
                            _logger.Debug("SyncManager::Sleep");
                            readyToRun.WaitOne();
                        }
                    }
                } catch (ThreadAbortException) {
                    _logger.Debug("SyncManager::ThreadAborted");
                    // Clears keepRunning so the loop ends instead of retrying.
                    stop();
                } catch (ThreadInterruptedException) {
                    _logger.Debug("SyncManager::ThreadInterrupted");
                    stop();
                }
            }
        }

        private bool uploadIsReady()
        {
            if (!Singleton<MainStorage>.Instance.NetworkIsUp) {
                _logger.Debug("SyncManager::No network");
                return false;
            }
            // CurrentUser is checked for null before OfflineMode is read from it.
            if (Singleton<MainStorage>.Instance.CurrentUser == null)
            {
                _logger.Debug("SyncManager::Not logged in");
                return false;
            }            
            if (Singleton<MainStorage>.Instance.CurrentUser.OfflineMode)
            {
                _logger.Debug("SyncManager::Offline mode");
                return false;
            }

            // The deadline check comes before the queue count, so nothing reads the queue while a
            // retry delay is running.
            if (nextUpload > DateTime.Now)
            {
                _logger.Debug("SyncManager::Wait until {0:HH:mm:ss.fff}", nextUpload);
                return false;
            }

            if (StorageSetting.GetUploadCount() == 0)
            {
                _logger.Debug("SyncManager::Queue is empty");
                return false;
            }

            return true;
        }

        private void processUploads()
        {
            try
            {
                string email = Singleton<MainStorage>.Instance.CurrentUser.EMailAddress;
                // The email of the logged-in user is passed to select that user's pending items.
                List<StorageSetting> queuedItems = StorageSetting.GetPendingItems(email, null);

                if (queuedItems == null || queuedItems.Count == 0)
                {
                    // One second in the past, so the next wait in Execute comes out non-positive
                    // and blocks with no timeout.
                    nextUpload = DateTime.Now.AddSeconds(-1);
                    return;
                }

                _logger.Debug("Upload count = {0}", queuedItems.Count);
                for (int i = 0; i < queuedItems.Count; i++)
                {
                    StorageSetting thisItem = queuedItems[i];
                    // Only later list entries are checked. For [A1, B, A2] with A1 and A2 naming
                    // the same server and setting, A1 is deleted unsent and A2 is uploaded.
                    if (isDuplicate(queuedItems, thisItem, i+1))
                    {
                        _logger.Debug("Upload::DUPE - skip this one {0}", thisItem.EnQueueName);
                        thisItem.DeleteFromDisk();
                        continue;
                    }
                    // A failed upload stops this pass; the item and those after it stay on disk
                    // for the next pass.
                    if (!tryUpload(thisItem)) break;
                }
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "Item-Process failed");
                // An exception anywhere in the pass delays the next attempt by 60 seconds.
                nextUpload = DateTime.Now.AddSeconds(60);
            }
            finally
            {
                // Runs on the early return for an empty queue as well.
                flushComplete.Set();
            }
        }

        /// <summary>
        /// Returns true when any item from index onward has the same StorageSpec.ServerName and
        /// SettingName, compared case-insensitively. An index equal to the count returns false.
        /// </summary>
        private bool isDuplicate(List<StorageSetting> allItems, StorageSetting thisItem, int index)
        {
            for (; index < allItems.Count; index++)
            {
                var dupeItem = allItems[index];
                if (String.Compare(thisItem.StorageSpec.ServerName, dupeItem.StorageSpec.ServerName, true) == 0 &&
                    String.Compare(thisItem.SettingName, dupeItem.SettingName, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true only when the item was removed from disk, on Success or
        /// Failed_MaxDataSizeExceeded. A too-large item is dropped because it would fail again. All
        /// other results leave the file in place and set a retry delay.
        /// </summary>
        private bool tryUpload(StorageSetting item)
        {
            bool done = false;
            try
            {

                Storage_SaveResult result = item.Process();
                switch (result)
                {
                    case Storage_SaveResult.Success:
                        item.DeleteFromDisk();
                        done = true;
                        break;
                    case Storage_SaveResult.Failed_NotAuthenticated:
                    case Storage_SaveResult.Failed_ServerNotAvailable:
                        _logger.Debug("NotAuthenticated -- try login to create a fresh ID/Token");
                        // Both authentication and server-unavailable results try the last login
                        // again and retry after 10 seconds instead of 60.
                        Singleton<MainStorage>.Instance.TryLastLogin();
                        nextUpload = DateTime.Now.AddSeconds(10);
                        break;
                    case Storage_SaveResult.Failed_MaxDataSizeExceeded:
                        item.DeleteFromDisk();
                        done = true;
                        break;
                    default:
                        nextUpload = DateTime.Now.AddSeconds(60);
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "Item-Upload failed");
                nextUpload = DateTime.Now.AddSeconds(60);
            }
            return done;
        }


    }
}

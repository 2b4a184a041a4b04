/*
 * Keeps one connection to a background Windows service over a duplex WCF channel and sends every
 * call to it through a dedicated thread running its own WPF dispatcher, so calls run one at a
 * time. Public methods either queue work on that thread with AsyncPerformServerBlock or run it
 * there with SyncPerformServerBlock. SyncPerformServerBlock connects on demand and reconnects once
 * after a failure. When the service cannot be reached, it restarts the service through net.exe or
 * shuts the application down. The service pushes settings, streams and status back through the
 * callback methods, which store them in local caches and post them to the main window on the UI
 * context.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.ServiceProcess;
using System.Diagnostics;
using ServeToMe_Server;
using JsonFx.Json;
using System.Windows.Media.Media3D;

namespace ServeToMe_App
{
/// <summary>
/// Callbacks may arrive at the same time on WCF threads rather than on the UI context, which is why
/// each callback posts its window update through App.PostOnUISyncContext.
/// </summary>
[CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext= false)]

class ServiceProxy : IServerListenerCallback

{
	/// <summary>
	/// Holds the latest value per setting key. ServerSettingChanged writes it and CachedSetting
	/// reads it, and both lock on this dictionary because callbacks can run on several threads.
	/// </summary>
	private Dictionary<string, string> serverValueCache = new Dictionary<string, string>();
	/// <summary>
	/// ServerStreamsChanged replaces this whole dictionary, and CachedStreams hands out that same
	/// dictionary without locking.
	/// </summary>
	private Dictionary<string, string> serverStreamsCache = new Dictionary<string, string>();

	/// <summary>
	/// Timeout for each ServiceController wait on the service reaching Running or Stopped.
	/// </summary>
	public const int DefaultServiceWaitTime = 30; // seconds

	/// <summary>
	/// The current channel, where null means not connected. Null makes SyncPerformServerBlock call
	/// ConnectToServer, and the field is read and written on the serialization thread.
	/// </summary>
	IServerBroadcaster serviceConnection;
    DuplexChannelFactory<IServerBroadcaster> pipeFactory;
	Thread serializationThread;
	/// <summary>
	/// Set once the user cancels a restart or a restart or reconnect fails. From then on
	/// SyncPerformServerBlock skips connecting and returns default values.
	/// </summary>
	bool serviceAbandoned;
	/// <summary>
	/// RestartService takes this with TryEnter, so a restart requested from another thread while
	/// one is running is skipped.
	/// </summary>
	object reentrancyGuard = new object();

	/// <summary>
	/// Last status dictionary pushed by the service, or null until the first ServerStatusChanged.
	/// </summary>
	Dictionary<StatusChangeKey, object> serverStatusCache;

	private ServiceProxy()
	{
		// Lets the constructor wait until the new thread has its dispatcher, because
		// Dispatcher.FromThread returns null for a thread that has none.
		ManualResetEvent serverThreadReady = new ManualResetEvent(false);

		serializationThread = new Thread(delegate()
        {
            //Ensure the dispatcher is setup before allowing the constructor to finish
            if (Dispatcher.CurrentDispatcher != null)
            {
                serverThreadReady.Set();
            }

			// Processes queued work on this thread until Shutdown calls InvokeShutdown.
			Dispatcher.Run();
		});

        serializationThread.Start();

        serverThreadReady.WaitOne();

		// The initial load is queued on the serialization thread, so the constructor returns
		// without waiting for the service.
		Dispatcher.FromThread(serializationThread).BeginInvoke(DispatcherPriority.Normal, new Action(delegate()
		{
			logFileLocation = SyncPerformServerBlock(service => service.LogFileLocation());

			// Each setting is replayed through ServerSettingChanged as if the service had reported
			// it, which fills serverValueCache and also tells the window. A null result from a
			// failed connection skips this.
			Dictionary<string, string> settings = SyncPerformServerBlock(service => service.AllSettings());

			if (settings != null)
			{
				foreach (KeyValuePair<string, string> keyValue in settings)
				{
					var change = new Dictionary<SettingChangeKey, object>();

					change[SettingChangeKey.KeyValue] = keyValue.Value;
					change[SettingChangeKey.SettingKey] = keyValue.Key;
					change[SettingChangeKey.RevertedSettings] = false;
					change[SettingChangeKey.NewValue] = null;

					ServerSettingChanged(change, null);
				}
			}

			// These are queued behind the current block, so they run after the settings have been
			// cached.
			AsyncPerformServerBlock(service => ServerStreamsChanged(service.Streams(), null));
			AsyncPerformServerBlock(service => ServerStatusChanged(service.ServerStatus(), null));

			// Reads the cache filled just above. The default user folders are written only when
			// this setting converts to true.
			if (CachedSetting(SharedFolders.NeedUserLocations) != null)
			{
				if (Convert.ToBoolean(CachedSetting(SharedFolders.NeedUserLocations)))
				{
					UpdateUserSettings();
				}
			}
		}));
	}

	/// <summary>
	/// Writes the default shared folders, the music library location and share flag, and the
	/// drive-letter-to-UNC mappings. Each SetSetting only queues its write, so the writes reach the
	/// service in this order after the current dispatcher work finishes. Exceptions raised while
	/// building the values are swallowed.
	/// </summary>
	void UpdateUserSettings()
	{
		try
		{
			// Mark as no longer needing update
			this.SetSetting(SharedFolders.NeedUserLocations, false.ToString());

			string jsonString = JsonWriter.Serialize(SharedFolders.DefaultFolderPaths);

            this.SetSetting(SharedFolders.SharedFolderPaths, jsonString);

            string musicLibraryPath = SharedFolders.DefaultMusicLibraryPath;

            if (musicLibraryPath != null)
            {
                this.SetSetting(SharedFolders.MusicLibraryLocation, musicLibraryPath);

                // Example: if the library path exists as a string but no file is found there, it
                // is still stored as the location and sharing is set to false.
                if (PathHandling.FileExists(musicLibraryPath))
                    this.SetSetting(SharedFolders.ShareMusicLibrary, true.ToString());
                else
                    this.SetSetting(SharedFolders.ShareMusicLibrary, false.ToString());
            }
            else
            {
                this.SetSetting(SharedFolders.MusicLibraryLocation, "");
                this.SetSetting(SharedFolders.ShareMusicLibrary, false.ToString());
            }

            this.SetSetting(SharedFolders.DriveLetterToUNCServerMappings, JsonWriter.Serialize(PathHandling.DriveLetterToUNCPathMappings()));
		}
		catch
		{
		}
	}

	/// <summary>
	/// Fetches the status on the serialization thread and republishes it like a pushed update. A
	/// failed call publishes null.
	/// </summary>
	public void RefreshStatus()
	{
		Dispatcher.FromThread(serializationThread).BeginInvoke(DispatcherPriority.Normal, new Action(delegate()
		{
			ServerStatusChanged(SyncPerformServerBlock(service => service.ServerStatus()), null);
		}));
	}

	public void Start()
	{
		AsyncPerformServerBlock(service => service.Start());
	}

	public void Stop()
	{
		AsyncPerformServerBlock(service => service.Stop());
	}

	public void DeleteStreamWithID(string streamID)
	{
		AsyncPerformServerBlock(service => service.DeleteStreamWithID(streamID));
	}

	public void DeleteAllStreams()
	{
		AsyncPerformServerBlock(service => service.DeleteAllStreams());
	}

	public void RevertAllSettings()
	{
		// UpdateUserSettings queues its writes, so they reach the service after this revert has
		// run.
		AsyncPerformServerBlock(service => 
		{
			service.RevertAllSettings();
			UpdateUserSettings();
		});
	}

	/// <summary>
	/// The service call runs on the serialization thread, then handleResult is posted to the UI
	/// context. If the service cannot be reached, the result is 0.
	/// </summary>
	public void VerifyCredentialsForUNCPath(string path, System.Action<int> handleResult)
    {
        Dispatcher.FromThread(serializationThread).BeginInvoke(DispatcherPriority.Normal, new Action(delegate()
        {
            int result = SyncPerformServerBlock(service => service.VerifyCredentialsForUNCPath(path));

            App.PostOnUISyncContext(delegate(object obj)
            {
                handleResult(result);
            });
        }));
    }

	public void SetCredentialsForUNCPath(string serverUNCPath, string username, string password, string domain)
    {
        AsyncPerformServerBlock(service => service.SetCredentialsForUNCPath(serverUNCPath, username, password, domain));
    }

	string logFileLocation;
	public string LogFileLocation()
	{
		return logFileLocation;
	}

	/// <summary>
	/// Read under the same lock the callbacks write with.
	/// </summary>
	public string CachedSetting(string key)
	{
		lock (serverValueCache) return serverValueCache.GetValueOrDefault(key);
	}

	/// <summary>
	/// Returns the stored dictionary itself, which is null before the first status arrives.
	/// </summary>
	public Dictionary<StatusChangeKey, object> CachedStatus()
	{
		return serverStatusCache;
	}

	public Dictionary<string, string> CachedStreams()
	{
		return serverStreamsCache;
	}

	#region properties

	/// <summary>
	/// Creating this instance starts the serialization thread and the initial load.
	/// </summary>
	internal static ServiceProxy Instance
	{
		get { return SingletonInitializer.singletonInstance; }
	}

	// Nested class for lazy singleton initialization
	class SingletonInitializer
	{
		/// <summary>
		/// A static readonly field in a nested class, so the constructor runs once, during type
		/// initialization.
		/// </summary>
		internal static readonly ServiceProxy singletonInstance = new ServiceProxy();
	}

	#endregion

	/// <summary>
	/// The cache is updated on the calling thread and the window is told on the UI context. If no
	/// window is open, the update is only cached.
	/// </summary>
	public void ServerStatusChanged(Dictionary<StatusChangeKey, object> status, EventArgs args)
	{
		serverStatusCache = status;

		App.PostOnUISyncContext(delegate(Object value)
		{
			if ((Application.Current as App).ServeToMeWindow == null)
				return;

			(Application.Current as App).ServeToMeWindow.ServerStatusChanged(status, args);
		});
	}

	public void ServerSettingChanged(Dictionary<SettingChangeKey, object> change, EventArgs args)
	{
		// The casts assume both entries are strings, and the last reported value for a key wins.
		lock (serverValueCache) serverValueCache[(string)change[SettingChangeKey.SettingKey]] = (string)change[SettingChangeKey.KeyValue];

		App.PostOnUISyncContext(delegate(Object value)
		{
			if ((Application.Current as App).ServeToMeWindow == null)
				return;

			(Application.Current as App).ServeToMeWindow.ServerSettingChanged(change, args);
		});
	}

	public void ServerStreamsChanged(Dictionary<string, string> streams, EventArgs args)
	{
		serverStreamsCache = streams;

		App.PostOnUISyncContext(delegate(Object value)
		{
			if ((Application.Current as App).ServeToMeWindow == null)
				return;

			(Application.Current as App).ServeToMeWindow.ServerStreamsChanged(streams, args);
		});
	}

	/// <summary>
	/// When the service announces it will stop, the whole application shuts down.
	/// </summary>
	public void ServerWillStop(EventArgs args)
	{
		App.PostOnUISyncContext(delegate(Object value)
		{
			Application.Current.Shutdown();
		});
	}

	/// <summary>
	/// Queued and not awaited, so nothing reports back whether the write succeeded.
	/// </summary>
	public void SetSetting(string key, string value)
	{
		AsyncPerformServerBlock(service => service.SetSetting(key, value));
	}

	/// <summary>
	/// Runs block on the serialization thread and waits for its result. Called from that thread
	/// itself, Invoke at Send priority runs the delegate directly. Trace with a live but broken
	/// channel: the first call throws, CloseConnection nulls the channel, and the loop reconnects
	/// and tries once more. A second throw ends the loop, marks the service abandoned, shows an
	/// error and shuts down. Every failure returns default(ValueType).
	/// </summary>
	ValueType SyncPerformServerBlock<ValueType>(Func<IServerBroadcaster, ValueType> block)
	{
		return (ValueType)Dispatcher.FromThread(serializationThread).Invoke(DispatcherPriority.Send, new Func<ValueType>(delegate()
		{
			bool keepTrying = !serviceAbandoned;

			while (keepTrying)
			{
				if (serviceConnection == null)
				{
					keepTrying = false;

					ConnectToServer();

					if (serviceConnection == null)
					{
						return default(ValueType);
					}
				}

				try
				{
					return block(serviceConnection);
				}
				catch
				{
					CloseConnection();

					// If the application is already exiting, give up quietly instead of retrying.
					if (Application.Current == null)
						return default(ValueType);
				}
			}

			// Only the first abandonment shows the message, because later calls find
			// serviceAbandoned set and skip the loop.
			if (!serviceAbandoned)
			{
				serviceAbandoned = true;

				App.PostOnUISyncContext(delegate(Object value)
				{
					MessageBox.Show(Resources.Window.The_ServeToMe_Service_could_not_be_started__You_may_need_to_restart_your_computer_or_reinstall_ServeToMe_, 
                                    Resources.Window.Service_not_working, 
                                    MessageBoxButton.OK);
					Application.Current.Shutdown();
				});
			}

			return default(ValueType);
		}));
	}

	/// <summary>
	/// Queues the block and returns at once. Failures are handled inside SyncPerformServerBlock and
	/// its result is dropped.
	/// </summary>
	void AsyncPerformServerBlock(Action<IServerBroadcaster> block)
	{
		Dispatcher.FromThread(serializationThread).BeginInvoke(DispatcherPriority.Normal, new Action(delegate()
		{
			SyncPerformServerBlock(service =>
			{
				block(serviceConnection);
				return true;
			});
		}));
	}

	void CloseConnection()
	{
		// Closing gets one second, errors from a hung or faulted factory are ignored, and the
		// channel is cleared either way so the next call reconnects.
		if (pipeFactory != null)
		{
			// just in case this guy is hung, we wanna die eventually
			try
			{
				// Don't wait too long to get rid of the old connection
                pipeFactory.Close(TimeSpan.FromSeconds(1));
			}
			catch
			{
			}
		}

		serviceConnection = null;
	}

	/// <summary>
	/// Makes sure the service is running, restarting it if needed. It then opens a new duplex
	/// channel with this object as the callback target and registers as a listener so the service
	/// starts pushing changes. On a generic failure serviceConnection stays null, which the caller
	/// treats as no connection.
	/// </summary>
	void ConnectToServer()
	{
		Dispatcher.FromThread(serializationThread).Invoke(System.Windows.Threading.DispatcherPriority.Send, (Action)delegate()
		{
			if (!WaitForServiceRunning())
				return;

			CloseConnection();

			try
			{
                pipeFactory = new DuplexChannelFactory<IServerBroadcaster>(this, ServerBroadcasterPipeBinding.NewBinding(), new EndpointAddress(ServerBroadcasterPipeBinding.PipeUriString + "/" + ServerBroadcasterPipeBinding.EndpointName));
				serviceConnection = pipeFactory.CreateChannel();
				serviceConnection.RegisterListener();
			}
            catch (TypeLoadException e)
            {
                // A type load failure while building the channel is fatal: the user sees the
                // exception message and the application shuts down.
                App.PostOnUISyncContext(delegate(Object value)
                {
                    MessageBox.Show("A System.TypeLoadException exception has occurred. You may to remove security update KB976765 or updates KB976769 and KB979909 to fix the error as explained here: " + Environment.NewLine + Environment.NewLine + "http://support.microsoft.com/kb/2262911" + Environment.NewLine + Environment.NewLine + e.Message, 
                                    Resources.Window.The_server_could_not_be_accessed_, 
                                    MessageBoxButton.OK);
                    Application.Current.Shutdown();
                });
            }
			catch
			{
				CloseConnection();
			}
		});
	}

	/// <summary>
	/// A stopped service goes straight to a prompted restart. Any other state gets
	/// DefaultServiceWaitTime seconds to reach Running, and a timeout or error also leads to the
	/// prompt. Returns false only when RestartService does.
	/// </summary>
	bool WaitForServiceRunning()
	{
		var sc = new ServiceController(ServerController.ServeToMeServiceName);

		try
		{
			if (sc.Status == ServiceControllerStatus.Stopped)
				throw new Exception();

			sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(DefaultServiceWaitTime));
			return true;
		}
		catch (Exception)
		{
			if (!RestartService(true))
				return false;
		}

		return true;
	}

	/// <summary>
	/// With prompt true the user is asked first, and Cancel abandons the service and shuts down.
	/// With prompt false the restart proceeds silently and reconnects itself. Returns true once the
	/// service reaches Running. Returns false if another thread holds reentrancyGuard or the
	/// restart fails, and a failure also shows an error and shuts down.
	/// </summary>
	bool RestartService(bool prompt)
	{
		if (Monitor.TryEnter(reentrancyGuard))
		{
			try
			{
				if (prompt)
				{
					MessageBoxResult result = MessageBoxResult.Cancel;

					App.SendOnUISyncContext(delegate(Object value)
					{
						result = MessageBox.Show(Resources.Window.The_required_ServeToMe_Service_is_not_running_or_not_responding__Would_you_like_to_restart_it_, 
                                                 Resources.Window.Service_not_working, 
                                                 MessageBoxButton.OKCancel);
					});

					// The answer is read right after the call above, so it depends on that call
					// finishing before it returns.
					if (result == MessageBoxResult.Cancel)
					{
						App.PostOnUISyncContext(delegate(Object value)
						{
							Application.Current.Shutdown();
						});

						serviceAbandoned = true;
						return false;
					}
				}

				ProgressWindow progressDialog = null;

				// ShowDialog blocks the UI context, so the dialog is posted and the restart
				// continues here; the finally block posts its close.
				App.PostOnUISyncContext(delegate(Object value)
				{
					progressDialog = new ProgressWindow(Resources.Window.Restarting_service___);
					progressDialog.ShowDialog();
				});

				try
				{
					CloseConnection();

					ServiceController sc = new ServiceController(ServerController.ServeToMeServiceName);

					if (sc.Status != ServiceControllerStatus.Stopped)
					{
						// A service that is still starting is not stopped, only started again. Any
						// other running state is stopped first and must reach Stopped within the
						// wait time.
						if ((sc.Status != ServiceControllerStatus.StartPending))
						{
							ProcessStartInfo procStartInfo2 = new ProcessStartInfo("net.exe", "stop " + ServerController.ServeToMeServiceName);
							procStartInfo2.WindowStyle = ProcessWindowStyle.Hidden;
							procStartInfo2.UseShellExecute = true;

							// The runas verb requests elevation on Windows Vista and later.
							if (System.Environment.OSVersion.Version.Major >= 6)
							{
								procStartInfo2.Verb = "runas";
							}

							procStartInfo2.WorkingDirectory = Environment.SystemDirectory;

							Process proc2 = Process.Start(procStartInfo2);
							proc2.WaitForExit();

							sc.Dispose();

							sc = new ServiceController(ServerController.ServeToMeServiceName);
							sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(DefaultServiceWaitTime));

							if (sc.Status != ServiceControllerStatus.Stopped)
							{
								sc.Dispose();
								throw new Exception();
							}

							sc.Dispose();
						}
					}

					ProcessStartInfo procStartInfo = new ProcessStartInfo("net.exe", "start " + ServerController.ServeToMeServiceName);
					procStartInfo.UseShellExecute = true;

					if (System.Environment.OSVersion.Version.Major >= 6)
					{
						procStartInfo.Verb = "runas";
					}

					procStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
					procStartInfo.WorkingDirectory = Environment.SystemDirectory;

					Process proc = Process.Start(procStartInfo);

					proc.WaitForExit();

					sc = new ServiceController(ServerController.ServeToMeServiceName);

					sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(DefaultServiceWaitTime));

					if (sc.Status != ServiceControllerStatus.Running)
					{
						sc.Dispose();
						throw new Exception();
					}

					sc.Dispose();

					// A prompted restart was reached through ConnectToServer, which opens the
					// channel itself after this returns.
					if (!prompt)
					{
						ConnectToServer();
					}

					return true;
				}
				catch (Exception exc)
				{
					Console.WriteLine("Exception: " + exc.ToString());
				}
				finally
				{
					App.PostOnUISyncContext(delegate(Object value)
					{
						if (progressDialog != null)
						{
							progressDialog.Close();

							progressDialog = null;
						}
					});
				}

				App.PostOnUISyncContext(delegate(Object value)
				{
					MessageBox.Show(Resources.Window.The_ServeToMe_Service_could_not_be_started__You_may_need_to_restart_your_computer_or_reinstall_ServeToMe_, 
                                    Resources.Window.Service_not_working, 
                                    MessageBoxButton.OK);
					Application.Current.Shutdown();
				});

				// Reached only on failure, so later server calls return defaults without retrying.
				serviceAbandoned = true;
			}
			finally
			{
				Monitor.Exit(reentrancyGuard);
			}
		}

		return false;
	}

	public void RestartService()
	{
		// Queued so the restart does not block the caller and stays ordered with other server
		// calls.
		Dispatcher.FromThread(serializationThread).BeginInvoke(DispatcherPriority.Normal, new Action(delegate()
		{
			RestartService(false);
		}));
	}

    public void Shutdown()
    {
        // Ends Dispatcher.Run on the serialization thread.
        Dispatcher.FromThread(serializationThread).InvokeShutdown();
    }

	/// <summary>
	/// Blocks the caller until net.exe stop exits. It does not wait for the service to report
	/// Stopped, and failures are only written to the console.
	/// </summary>
	public void KillService()
	{
		Dispatcher.FromThread(serializationThread).Invoke(DispatcherPriority.Send, new Action(delegate()
		{
			try
			{
                ServiceController sc = new ServiceController(ServerController.ServeToMeServiceName);

                if (sc.Status != ServiceControllerStatus.Stopped)
                {
                    ProcessStartInfo procStartInfo2 = new ProcessStartInfo("net.exe", "stop " + ServerController.ServeToMeServiceName);
                    procStartInfo2.WindowStyle = ProcessWindowStyle.Hidden;
                    procStartInfo2.UseShellExecute = true;

                    if (System.Environment.OSVersion.Version.Major >= 6)
                    {
                        procStartInfo2.Verb = "runas";
                    }

                    procStartInfo2.WorkingDirectory = Environment.SystemDirectory;

                    Process proc2 = Process.Start(procStartInfo2);
                    proc2.WaitForExit();
                }
			}
			catch (Exception e)
			{
				Console.WriteLine("Exception: " + e.ToString());
			}
		}));
	}
}

}

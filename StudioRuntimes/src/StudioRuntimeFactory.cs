/*
 * Builds runtimes in several wirings, and each follows the same order: construct the runtime, set
 * its login manager, set its team, dashboard and scene APIs, and then, where present, add team
 * syncing and dashboard/scene syncing. The wirings differ in whether login and team data are dummy
 * or real, whether dashboards and scenes sit in SQLite under a local path or go through the
 * backend session, and which store serves as the other side of scene syncing. Persistence is
 * handed over as delegates, so stores are opened later per team or per team, project and scene.
 * The lambdas capture the runtime variable, so members such as session are read when a delegate
 * runs.
 */
using Serilog;
using System;
using System.IO;
using System.Threading.Tasks;
using DeviceLibrary.Interfaces;
using Entities.Connection;
using Polly;
using Jalvorix.Configuration;
using GarmeDor.models.auth;
using GarmeDor.models.ValueObjects;
using StudioRuntimes.FileAPI.Dashboard;
using StudioRuntimes.FileAPI.Dashboard.Persistence;
using StudioRuntimes.FileAPI.Scene;
using StudioRuntimes.FileAPI.Scene.Persistence;
using StudioRuntimes.FileAPI.Team;
using StudioRuntimes.FileAPI.Team.Persistence;
using StudioRuntimes.Login;
using StudioRuntimes.Login.Persistence;
using StudioRuntimes.Managers;
using StudioRuntimes.Syncing;

namespace StudioRuntimes
{
	public static class StudioRuntimeFactory
	{
		//this gets cached forever because it is fetched only once on startup, it will not update when the machine is connected/disconnected, It's better to avoid using this and instead use GetMostReliableMAC() directly always, but the DeviceLimitManager needs a cached value for performance reasons
		static readonly string s_mostReliableMacAddress = NetworkHelper.GetMostReliableMAC();

		/// <summary>
		/// Builds a core runtime with a dummy login and a dummy team store, keeping dashboards and
		/// scenes in SQLite under persistentPath. No syncing of any kind is set up.
		/// </summary>
		public static StudioRuntimeCore CreateDummyLoginDummyTeamNoSync(ILogger logger, AuthEnvironment environment, string persistentPath, IWiFiManager wifiManager, IUSBManager usbManager)
		{
            StudioRuntimeCore studioRuntimeCore = new StudioRuntimeCore(logger, environment, persistentPath, wifiManager, usbManager);

			//login
			studioRuntimeCore.InitializeLoginManager(new DummyLoginAPI());
			
			//api
			ITeamPersistence teamPersistence = new DummyTeamPersistence();
			
			// The third argument is a scene persistence factory rather than an API, so a scene
			// store is opened only when a team, project and scene triple is asked for.
			studioRuntimeCore.InitializeAPIs
			(
				new TeamAPI(logger, teamPersistence),					
				new DashboardAPI(logger, new DelegateDashboardPersistenceFactory<SQLiteDashboardPersistence>((teamId) => SQLiteDashboardPersistence.Create(persistentPath, teamId))),
				new DelegateScenePersistenceFactory<SQLiteScenePersistence>((teamId, projectId, sceneId) => SQLiteScenePersistence.Create(persistentPath, teamId, projectId, sceneId))					
			);
			
			studioRuntimeCore.autoLoadUserDataOnLogin = false;

			return studioRuntimeCore;
		}

		/// <summary>
		/// Builds a core runtime with real login and two SQLite locations: local data under
		/// persistentPath, and a second scene store under virtualServerPath. That second store is
		/// supplied as the first SceneSyncing delegate, while the local scene factory is passed to
		/// SceneSyncing separately.
		/// </summary>
		public static StudioRuntimeCore CreateRuntimeCoreWithSync(ILogger logger, AuthEnvironment environment, string persistentPath, string virtualServerPath, IWiFiManager wifiManager, IUSBManager usbManager)
		{
			StudioRuntimeCore studioRuntime = new StudioRuntimeCore(logger, environment, persistentPath, wifiManager, usbManager);

			//login
			studioRuntime.InitializeLoginManager(new LoginAPI(logger, environment, new LoginPersistence(persistentPath), new LocalTeamPersistence(persistentPath), studioRuntime.ConnectivityManager));


			//api
			ITeamPersistence localTeamPersistence = new LocalTeamPersistence(persistentPath);
			var localDashboardPersistenceFactory = new DelegateDashboardPersistenceFactory<SQLiteDashboardPersistence>((teamId) => SQLiteDashboardPersistence.Create(persistentPath, teamId));
			var localScenePersistenceFactory = new DelegateScenePersistenceFactory<SQLiteScenePersistence>((teamId, projectId, sceneId) => SQLiteScenePersistence.Create(persistentPath, teamId, projectId, sceneId));

			studioRuntime.InitializeAPIs(new TeamAPI(logger, localTeamPersistence), new DashboardAPI(logger, localDashboardPersistenceFactory), localScenePersistenceFactory);

			//syncing
			ITeamPersistence backendTeamPersistence = new BackendTeamPersistence(studioRuntime.session);
			ITeamAPI backendTeamAPI = new TeamAPI(logger, backendTeamPersistence);
			// TeamSyncing is handed a TeamAPI over the session-bound backend store together with
			// studioRuntime.teamAPI. That member is read at this point, after InitializeAPIs has
			// run, so this call has to stay below it.
			studioRuntime.InitializeTeamSyncing(new TeamSyncing(logger, backendTeamAPI, studioRuntime.teamAPI, studioRuntime.ConnectivityManager));

			//note: new syncing framework
			var backendSceneObjectFactory = new SceneSyncing(logger,
				async (teamId, projectId, sceneId) =>
				{
					// The same team, project and scene ids open a separate SQLite store here under
					// virtualServerPath, distinct from the local one under persistentPath.
					var persistence = await SQLiteScenePersistence.Create(virtualServerPath, teamId, projectId, sceneId);

					return new SceneAPI(logger, teamId, projectId, sceneId, persistence, studioRuntime.localTextureLibrary);
				},
				studioRuntime.sceneManager,
				localScenePersistenceFactory,
				null,
				studioRuntime.localTextureLibrary,
				studioRuntime.CommercialManager);				


			// DashboardSyncing receives the scene syncer, two factories and a local SceneAPI
			// opener. One factory yields a DashboardAPI over the backend session and the other a
			// DashboardAPI over local SQLite. Each factory call builds a new DashboardAPI
			// instance.
			studioRuntime.InitializeSyncing(new DashboardSyncing(logger, backendSceneObjectFactory,
				() => new	DashboardAPI(logger, new DelegateDashboardPersistenceFactory<BackendDashboardPersistence>((teamId) => Task.FromResult(new BackendDashboardPersistence(logger, studioRuntime.session)))),
				() => new DashboardAPI(logger, localDashboardPersistenceFactory),								
				async (teamId, projectId, sceneId) =>
				{
					var persistence = await SQLiteScenePersistence.Create(persistentPath, teamId, projectId, sceneId);

					return new SceneAPI(logger, teamId, projectId, sceneId, persistence, studioRuntime.localTextureLibrary);
				},
				null, studioRuntime.CommercialManager)
			);			

			studioRuntime.autoLoadUserDataOnLogin = false;

			return studioRuntime;
		}



		/// <summary>
		/// Builds the same local-plus-sync shape without real login. It uses a dummy login and team
		/// store, fixes the environment to Production whatever the caller wants, keeps studio data
		/// under studioPersistencePath and opens the synced scene copies under
		/// serverPersistencePath.
		/// </summary>
		public static StudioRuntimeCore CreateDummyLoginDummyTeamAndLocalSyncing(
			ILogger logger,
			string studioPersistencePath,
			string serverPersistencePath,
			IWiFiManager wifiManager,
			IUSBManager usbManager)
		{
			StudioRuntimeCore studioRuntime = new StudioRuntimeCore(logger, AuthEnvironment.Production, studioPersistencePath, wifiManager, usbManager);

			//login
			studioRuntime.InitializeLoginManager(new DummyLoginAPI());

			//api
			ITeamPersistence localTeamPersistence = new DummyTeamPersistence();
			var localDashboardPersistenceFactory = new DelegateDashboardPersistenceFactory<SQLiteDashboardPersistence>((teamId) => SQLiteDashboardPersistence.Create(studioPersistencePath, teamId));
			var localScenePersistenceFactory = new DelegateScenePersistenceFactory<SQLiteScenePersistence>((teamId, projectId, sceneId) => SQLiteScenePersistence.Create(studioPersistencePath, teamId, projectId, sceneId));

			studioRuntime.InitializeAPIs(new TeamAPI(logger, localTeamPersistence), new DashboardAPI(logger, localDashboardPersistenceFactory), localScenePersistenceFactory);

			//syncing
			var backendSceneObjectFactory = new SceneSyncing(logger,
				async (teamId, projectId, sceneId) =>
				{
					var persistence = await SQLiteScenePersistence.Create(serverPersistencePath, teamId, projectId, sceneId);

					// Both sides of scene syncing share the runtime's single localTextureLibrary.
					return new SceneAPI(logger, teamId, projectId, sceneId, persistence, studioRuntime.localTextureLibrary);
				},
				studioRuntime.sceneManager,
				localScenePersistenceFactory,
				null,
				studioRuntime.localTextureLibrary,
				studioRuntime.CommercialManager);
			
			// As in the core wiring above, null fills the connectivity slot of DashboardSyncing,
			// while the dashboard backend factory still reads studioRuntime.session.
			studioRuntime.InitializeSyncing(new DashboardSyncing(logger, backendSceneObjectFactory,
				() => new DashboardAPI(logger, new DelegateDashboardPersistenceFactory<BackendDashboardPersistence>((teamId) => Task.FromResult(new BackendDashboardPersistence(logger, studioRuntime.session)))),
				() => new DashboardAPI(logger, localDashboardPersistenceFactory),
				async (teamId, projectId, sceneId) =>
				{
					var persistence = await SQLiteScenePersistence.Create(studioPersistencePath, teamId, projectId, sceneId);

					return new SceneAPI(logger, teamId, projectId, sceneId, persistence, studioRuntime.localTextureLibrary);
				},
				null, studioRuntime.CommercialManager)
			);

			studioRuntime.autoLoadUserDataOnLogin = false;

			return studioRuntime;
		}

		/// <summary>
		/// Main entry point: it rejects a null logger before anything is built and then takes the
		/// backend-with-sync wiring every time. The optional managers may be null and are forwarded
		/// as given.
		/// </summary>
		public static StudioRuntime CreateStudioRuntime(ILogger logger, AuthEnvironment environment, string persistentPath, IWiFiManager? wifiManager = null, IUSBManager? usbManager = null, IInternetConnectivityManager? internetConnectivityManager = null, IErrorReporter? errorReporter = null)
		{
			if (logger == null)
			{
				throw new ArgumentNullException(nameof(logger));
			}

			logger.Information("NewSyncingFramework is enabled");
			
			// The caller-supplied error reporter is passed on to the runtime.
			return CreateStudioRuntime_BackendWithSync(logger, environment, persistentPath, wifiManager, usbManager, internetConnectivityManager, errorReporter);
		}

		//The Studio will use default persistence, but the server will use backend persistence
		public static StudioRuntime CreateStudioRuntime_BackendWithSync(ILogger logger, AuthEnvironment environment, string persistentPath, IWiFiManager? wifiManager=null, IUSBManager? usbManager=null, IInternetConnectivityManager? internetConnectivityManager=null, IErrorReporter? errorReporter = null)
		{
			// The encryption flag is read once from settings, with true passed as the fallback
			// argument. The same value goes to the LoginPersistence and to both
			// LocalTeamPersistence instances built here.
			bool shouldEncrypt = Jalvorix.Configuration.SettingsManager.Current.GetValue<bool>("Debug.Persistence.UseEncryption", true);
			StudioRuntime studioRuntime = new StudioRuntime(logger, environment, persistentPath, wifiManager, usbManager, internetConnectivityManager, errorReporter);

			//login
			studioRuntime.InitializeLoginManager(new StudioLoginAPI(logger, environment, new LoginPersistence(persistentPath, shouldEncrypt), new LocalTeamPersistence(persistentPath, shouldEncrypt), studioRuntime.ConnectivityManager));
			
			//api
			ITeamPersistence localTeamPersistence = new LocalTeamPersistence(persistentPath, shouldEncrypt);
			var localDashboardPersistenceFactory = new DelegateDashboardPersistenceFactory<SQLiteDashboardPersistence>((teamId) => SQLiteDashboardPersistence.Create(persistentPath, teamId));
			var localScenePersistenceFactory = new DelegateScenePersistenceFactory<SQLiteScenePersistence>((teamId, projectId, sceneId) => SQLiteScenePersistence.Create(persistentPath, teamId, projectId, sceneId));

			// Team access goes through DeviceLimitTeamAPI, which gets a DeviceLimitManager built
			// from the session and the MAC address cached when the class loaded.
			// studioRuntime.loginAPI is read here, after InitializeLoginManager has run.
			studioRuntime.InitializeAPIs(new DeviceLimitTeamAPI(logger, localTeamPersistence, new DeviceLimitManager(studioRuntime.session, s_mostReliableMacAddress), studioRuntime.loginAPI, studioRuntime.ConnectivityManager), 
				new DashboardAPI(logger, localDashboardPersistenceFactory), localScenePersistenceFactory);
			
			//syncing
			ITeamPersistence backendTeamPersistence = new BackendTeamPersistence(studioRuntime.session);
			ITeamAPI backendTeamAPI = new TeamAPI(logger, backendTeamPersistence);
			studioRuntime.InitializeTeamSyncing(new TeamSyncing(logger, backendTeamAPI, studioRuntime.teamAPI, studioRuntime.ConnectivityManager));

			//note: new syncing framework
			var studioSceneObjectFactory = new SceneSyncing(logger,
				(teamId, projectId, sceneId) => {
					var persistence = new BackendScenePersistence(studioRuntime.session, teamId, projectId, sceneId, studioRuntime.localTextureLibrary, logger);
					var sceneAPI = new SceneAPI(logger, teamId, projectId, sceneId, persistence, studioRuntime.localTextureLibrary);
					return Task.FromResult<SceneAPI>(sceneAPI);
				},
				studioRuntime.sceneManager,
				localScenePersistenceFactory,
				studioRuntime.ConnectivityManager,
				studioRuntime.localTextureLibrary,
				studioRuntime.CommercialManager);
			
			// This wiring passes the connectivity manager to both SceneSyncing and
			// DashboardSyncing, where the two core wirings pass null.
			studioRuntime.InitializeSyncing(new DashboardSyncing(logger, studioSceneObjectFactory,
				() => new DashboardAPI(logger, new DelegateDashboardPersistenceFactory<BackendDashboardPersistence>((teamId) => Task.FromResult(new BackendDashboardPersistence(logger, studioRuntime.session)))),
				() => new DashboardAPI(logger, localDashboardPersistenceFactory),
				async (teamId, projectId, sceneId) =>
				{
					var persistence = await SQLiteScenePersistence.Create(persistentPath, teamId, projectId, sceneId);

					return new SceneAPI(logger, teamId, projectId, sceneId, persistence, studioRuntime.localTextureLibrary);
				},
				studioRuntime.ConnectivityManager, studioRuntime.CommercialManager));

			// This is the only wiring that calls InitializeSyncFrameworkManager, and it does so
			// after team, dashboard and scene syncing are registered.
			studioRuntime.InitializeSyncFrameworkManager();

			return studioRuntime;
		}

		//Server will use backend persistence
		public static StudioRuntime CreateStudioRuntime_BackendNoSync(ILogger logger, AuthEnvironment environment, string persistentPath)
		{
			// No Wi-Fi, USB or connectivity manager and no error reporter is supplied. Dashboards
			// and scenes go straight through the backend session with no local SQLite store, and
			// only team syncing is added, with no dashboard or scene syncing.
			StudioRuntime studioRuntime = new StudioRuntime(logger, environment, persistentPath, null, null, null, null);

			//login
			studioRuntime.InitializeLoginManager(new StudioLoginAPI(logger, environment, new LoginPersistence(persistentPath), new LocalTeamPersistence(persistentPath), studioRuntime.ConnectivityManager));

			//api
			ITeamPersistence localTeamPersistence = new LocalTeamPersistence(persistentPath);

			studioRuntime.InitializeAPIs(new DeviceLimitTeamAPI(logger, localTeamPersistence, new DeviceLimitManager(studioRuntime.session, s_mostReliableMacAddress), studioRuntime.loginAPI, studioRuntime.ConnectivityManager),
				new DashboardAPI(logger, new DelegateDashboardPersistenceFactory<BackendDashboardPersistence>((teamId) => Task.FromResult(new BackendDashboardPersistence(logger, studioRuntime.session)))), 
				new DelegateScenePersistenceFactory<BackendScenePersistence>((teamId, projectId, sceneId) => Task.FromResult(new BackendScenePersistence(studioRuntime.session, teamId, projectId, sceneId, studioRuntime.localTextureLibrary, logger)))
				);

			//syncing
			ITeamPersistence backendTeamPersistence = new BackendTeamPersistence(studioRuntime.session);
			ITeamAPI backendTeamAPI = new TeamAPI(logger, backendTeamPersistence);

			studioRuntime.InitializeTeamSyncing(new TeamSyncing(logger, backendTeamAPI, studioRuntime.teamAPI, studioRuntime.ConnectivityManager));

			return studioRuntime;
		}

		public static StudioRuntime CreateStudioRuntime_WithVirtualServer(ILogger logger, AuthEnvironment environment, string persistentPath)
		{
			// Same wiring as the backend-with-sync setup, except that the synced scene copies live
			// in SQLite in a VirtualServer subfolder of persistentPath. The login and team stores
			// are built without the encryption argument, and InitializeSyncFrameworkManager is not
			// called.
			StudioRuntime studioRuntime = new StudioRuntime(logger, environment, persistentPath, null, null, null, null);

			//login
			studioRuntime.InitializeLoginManager(new StudioLoginAPI(logger, environment, new LoginPersistence(persistentPath), new LocalTeamPersistence(persistentPath), studioRuntime.ConnectivityManager));

			//api
			ITeamPersistence localTeamPersistence = new LocalTeamPersistence(persistentPath);
			var localDashboardPersistenceFactory = new DelegateDashboardPersistenceFactory<SQLiteDashboardPersistence>((teamId) => SQLiteDashboardPersistence.Create(persistentPath, teamId));
			var localScenePersistenceFactory = new DelegateScenePersistenceFactory<SQLiteScenePersistence>((teamId, projectId, sceneId) => SQLiteScenePersistence.Create(persistentPath, teamId, projectId, sceneId));

			studioRuntime.InitializeAPIs(new DeviceLimitTeamAPI(logger, localTeamPersistence, new DeviceLimitManager(studioRuntime.session, s_mostReliableMacAddress), studioRuntime.loginAPI, studioRuntime.ConnectivityManager), 
				new DashboardAPI(logger, localDashboardPersistenceFactory), localScenePersistenceFactory);
			
			//syncing
			ITeamPersistence backendTeamPersistence = new BackendTeamPersistence(studioRuntime.session);
			ITeamAPI backendTeamAPI = new TeamAPI(logger, backendTeamPersistence);
			studioRuntime.InitializeTeamSyncing(new TeamSyncing(logger, backendTeamAPI, studioRuntime.teamAPI, studioRuntime.ConnectivityManager));

			//virtual server
			var virtualSceneObjectFactory = new SceneSyncing(logger,
				async (teamId, projectId, sceneId) =>
				{
					// With persistentPath set to /data, this synced copy opens under
					// /data/VirtualServer, while the local scene copy below opens under /data
					// itself.
					var persistence = await SQLiteScenePersistence.Create(Path.Combine(persistentPath, "VirtualServer"), teamId, projectId, sceneId);

					return new SceneAPI(logger, teamId, projectId, sceneId, persistence, studioRuntime.localTextureLibrary);
				},
				studioRuntime.sceneManager,
				localScenePersistenceFactory,				
				studioRuntime.ConnectivityManager,
				studioRuntime.localTextureLibrary,
				studioRuntime.CommercialManager);
			
			studioRuntime.InitializeSyncing(new DashboardSyncing(logger, virtualSceneObjectFactory,
				() => new DashboardAPI(logger, new DelegateDashboardPersistenceFactory<BackendDashboardPersistence>((teamId) => Task.FromResult(new BackendDashboardPersistence(logger, studioRuntime.session)))),
				() => new DashboardAPI(logger, localDashboardPersistenceFactory),
				async (teamId, projectId, sceneId) =>
				{
					// The local scene opener uses the same SQLite location as
					// localScenePersistenceFactory, so both reach the same files for a given team,
					// project and scene.
					var persistence = await SQLiteScenePersistence.Create(persistentPath, teamId, projectId, sceneId);

					return new SceneAPI(logger, teamId, projectId, sceneId, persistence, studioRuntime.localTextureLibrary);
				}, studioRuntime.ConnectivityManager, studioRuntime.CommercialManager));

			return studioRuntime;
		}
	}
}

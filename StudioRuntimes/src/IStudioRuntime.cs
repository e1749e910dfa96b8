/*
 * Declares the top-level runtime the host holds: the login, team and dashboard APIs and six
 * managers as read-only properties, opening a scene by team, project and scene ids, and unloading
 * one scene by id or the active one.
 */
using System;
using System.Threading.Tasks;
using GarmeDor.models.ValueObjects;
using StudioRuntimes.FileAPI.Dashboard;
using StudioRuntimes.FileAPI.Team;
using StudioRuntimes.Login;
using StudioRuntimes.Managers;

namespace StudioRuntimes
{
    /// <summary>
    /// The runtime the host drives: sign-in, teams, dashboard, managers and the opened scene.
    /// </summary>
    public interface IStudioRuntime : IDisposable
    {
        ILoginAPI loginAPI { get; }
        ITeamAPI teamAPI { get; }
        IDashboardAPI dashboardAPI { get; }

        ICommercialManager CommercialManager { get; }
        IInfoManager InfoManager { get; }
        IJalvorixDeviceManager JalvorixDeviceManager { get; }
        IPresetsManager PresetsManager { get; }
        IInputPairingManager InputPairingManager { get; }
        IInternetConnectivityManager ConnectivityManager { get; }

        /// <summary>
        /// progressor defaults to null and sync to true.
        /// </summary>
        Task<StudioScene> OpenScene(TeamId teamId, ProjectId projectId, SceneId sceneId, StudioRuntimeTask progressor = null, bool sync = true);
        /// <summary>
        /// Returns a bool, unlike UnloadActiveScene.
        /// </summary>
        bool UnloadScene(SceneId sceneId);
        void UnloadActiveScene();
    }
}

using System.Threading.Tasks;
using Entities.Abstractions.Generics;
using StudioRuntimes.Presets;

namespace StudioRuntimes.Managers
{
    /// <summary>
    /// Declares preset handling per StudioPresetType: a read-only list per type, adding, updating
    /// and deleting presets, and counts, limits and access checks for custom presets that callers
    /// can query before AddPreset.
    /// </summary>
    public interface IPresetsManager
    {
        IReadOnlyEventList<IStudioPreset> GetPresets(StudioPresetType type);
        Task<IStudioPreset> AddPreset<T>(StudioPresetType presetType, string presetName, T presetData);
        /// <summary>
        /// Two overloads: this one takes the data as object, the next as T.
        /// </summary>
        Task UpdatePreset<T>(IStudioPreset<T> preset, object presetData);
        Task UpdatePreset<T>(IStudioPreset<T> preset, T presetData);
        Task DeletePreset(IStudioPreset preset);
        int GetCustomPresetsCount(StudioPresetType type);
        int GetCustomPresetsLimit(StudioPresetType type);
        bool HasCustomPresets(StudioPresetType type);
        bool CanAddCustomPreset(StudioPresetType type);
        bool HasReachedCustomPresetsLimit(StudioPresetType type);
        bool HasCustomPresetsAccess(StudioPresetType type);
    }
}

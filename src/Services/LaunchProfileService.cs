/*
 * Keeps each mod's launch state, enabled or disabled, in the mod-state repository, keyed by
 * workshop ID. Reading an ID with no stored record saves a default record first, so later reads
 * return the same value.
 */
using FenriTra.App.Models;

namespace FenriTra.App.Services;

public sealed class LaunchProfileService : ILaunchProfileService
{
    private readonly IModStateRepository _modStateRepository;

    public LaunchProfileService(IModStateRepository modStateRepository)
    {
        _modStateRepository = modStateRepository;
    }

    public async Task<LaunchState> GetLaunchStateAsync(string workshopId, bool defaultEnabled = true, CancellationToken cancellationToken = default)
    {
        var persistedState = await _modStateRepository.GetAsync(workshopId, cancellationToken);
        if (persistedState is not null)
        {
            return persistedState.LaunchState;
        }

        // defaultEnabled only matters the first time an ID is seen; once a record is saved, later
        // calls ignore it.
        var initialState = defaultEnabled ? LaunchState.Enabled : LaunchState.Disabled;
        await _modStateRepository.SaveAsync(new PersistedModState
        {
            WorkshopId = workshopId,
            LaunchState = initialState
        }, cancellationToken);

        return initialState;
    }

    public async Task SetLaunchStateAsync(string workshopId, LaunchState launchState, CancellationToken cancellationToken = default)
    {
        // Reusing the loaded record keeps its other fields; otherwise a new record holding only
        // the ID is saved.
        var persistedState = await _modStateRepository.GetAsync(workshopId, cancellationToken) ?? new PersistedModState { WorkshopId = workshopId };
        persistedState.LaunchState = launchState;
        await _modStateRepository.SaveAsync(persistedState, cancellationToken);
    }
}

/*
 * Wraps the given storage provider options in a bindable collection and tracks which one is
 * chosen, starting with the first option.
 */
using System.Collections.ObjectModel;
using CalneFen.Desktop.Models;
using CalneFen.Desktop.ViewModels;

namespace CalneFen.Desktop.Views;

public sealed class StorageLocationsViewModel : ObservableObject
{
    private StorageProviderOption? _selectedProvider;

    public StorageLocationsViewModel(IReadOnlyList<StorageProviderOption> providers)
    {
        // The argument is copied into the new collection, so later changes to the passed list do
        // not show up here.
        Providers = new ObservableCollection<StorageProviderOption>(providers);
        // Null when the provider list is empty.
        SelectedProvider = Providers.FirstOrDefault();
    }

    public ObservableCollection<StorageProviderOption> Providers { get; }

    public StorageProviderOption? SelectedProvider
    {
        get => _selectedProvider;
        set => SetProperty(ref _selectedProvider, value);
    }
}

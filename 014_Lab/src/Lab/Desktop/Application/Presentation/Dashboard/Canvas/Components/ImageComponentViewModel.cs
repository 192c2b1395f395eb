/*
 * Backs an image component on the dashboard canvas. Each editor change replaces the immutable
 * ImageProperties record with an edited copy, persists its serialized form and updates
 * CurrentImagePath for display. The path comes from one of two sources: the static AssetId
 * resolved through the asset service, or, once VariableAddress parses, a live value read in
 * UpdateLive that must parse as a Guid. The parsed address is cached so UpdateLive does not
 * reparse it each tick. The constructor subscribes to the asset service's Changed event, so
 * Dispose must run to unsubscribe.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.UserAssets;
using Lab.Desktop.Domain.Features.UserAssets.Abstractions;
using Lab.Desktop.Domain.Features.UserAssets.Primitives;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components
{
    public sealed record ImageProperties
    {
        public Guid AssetId { get; init; }
        public string Stretch { get; init; } = "Uniform";
        public string VariableAddress { get; init; } = "";
    }
    public sealed class ImageComponentViewModel : ComponentViewModel, IDisposable
    {
        /// <summary>
        /// Stretch names offered in the editor; the ImageProperties default "Uniform" is the first
        /// entry.
        /// </summary>
        public static readonly IReadOnlyList<string> StretchModes = ["Uniform", "UniformToFill", "Fill", "None"];

        public ObservableCollection<UserAsset> AvailableAssets { get; } = new();
        private readonly IUserAssetService? _assets;
        private readonly ILogicRuntime? _logic;
        private ImageProperties _properties;
        private LogicAddress? _parsedVariableAddress;
        private string? _currentImagePath;
        private bool _disposed;

        internal ImageComponentViewModel(DashboardComponent component, ComponentDescriptor descriptor,
            ImageProperties properties, IUserAssetService? assets, ILogicRuntime? logic = null)
            : base(component, descriptor)
        {
            _properties = properties;
            _assets = assets;
            _logic = logic;
            // A null result means unbound; this cache is refreshed only by the VariableAddress
            // setter.
            _parsedVariableAddress = LogicAddress.TryParse(properties.VariableAddress);
            // The starting path comes from the static asset even when a variable is bound; the
            // first UpdateLive call replaces it.
            _currentImagePath = _assets?.ResolvePath(properties.AssetId);

            if (_assets is not null)
                _assets.Changed += OnAssetsChanged;
        }

        public IReadOnlyList<string> StretchOptions => StretchModes;

        public IReadOnlyList<VariableBindChoice> ImageVariables
            => VariableBindChoice.For(_logic, ApplicationDataType.Image, Vocabulary);

        public string VariableAddress
        {
            get => _properties.VariableAddress;
            set
            {
                if (_properties.VariableAddress == value) return;
                // The record copy leaves the old properties untouched; the cache is updated before
                // the notifications so IsVariableBound reports the new state.
                _properties = _properties with { VariableAddress = value };
                _parsedVariableAddress = LogicAddress.TryParse(value);
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsVariableBound));
                PersistProperties(ComponentCatalog.Serialize(_properties));
                // Binding a variable clears the path until UpdateLive supplies one, and unbinding
                // restores the asset's path.
                RefreshStaticPath();
            }
        }

        public bool IsVariableBound => _parsedVariableAddress is not null;

        public Guid AssetId
        {
            get => _properties.AssetId;
            set
            {
                if (_properties.AssetId == value) return;
                _properties = _properties with { AssetId = value };
                OnPropertyChanged();
                PersistProperties(ComponentCatalog.Serialize(_properties));
                RefreshStaticPath();
            }
        }

        public string Stretch
        {
            get => _properties.Stretch;
            set
            {
                if (_properties.Stretch == value) return;
                _properties = _properties with { Stretch = value };
                OnPropertyChanged();
                PersistProperties(ComponentCatalog.Serialize(_properties));
            }
        }

        public string? CurrentImagePath
        {
            get => _currentImagePath;
            private set => SetField(ref _currentImagePath, value);
        }

        public async Task LoadEditorAsync()
        {
            // Cleared before the null check so a view model without an asset service shows an
            // empty list, not stale entries.
            AvailableAssets.Clear();
            if (_assets is null) return;
            foreach (var asset in (await _assets.GetAllAsync()).Where(a => a.Kind == UserAssetKind.Image))
                AvailableAssets.Add(asset);
        }

        public override void UpdateLive(ILogicAddressSpace addressSpace, DateTimeOffset now)
        {
            var address = _parsedVariableAddress;
            if (address is null)
            {
                // With no parsed address, the bad-reading flag depends only on IsBound of the raw
                // text, and the current path is left as it is.
                ReportBadReading(IsBound(_properties.VariableAddress)); 
                return;
            }
            // Resolve may return null. The point is refreshed before Good() so the check sees the
            // current reading.
            var point = addressSpace.Resolve(address);
            point?.Refresh();
            var good = point is not null && point.Good();
            ReportBadReading(IsBound(_properties.VariableAddress) && !good);
            // Example: a missing or bad point gives raw null, Guid.TryParse fails and the path
            // becomes null; a good value whose text parses as a Guid is resolved to an asset path.
            var raw = good ? point?.ReadValue()?.ToString() : null;
            CurrentImagePath = Guid.TryParse(raw, out var guid)
                ? _assets?.ResolvePath(guid)
                : null;
        }

        private void OnAssetsChanged(object? sender, EventArgs e)
        {
            // Ignores events that arrive after Dispose has run.
            if (_disposed) return;
            RefreshStaticPath();
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (_assets is not null)
                _assets.Changed -= OnAssetsChanged;
        }

        private void RefreshStaticPath()
        {
            // While a variable is bound, the static asset is ignored and UpdateLive alone sets the
            // path.
            if (_parsedVariableAddress is not null)
            {
                CurrentImagePath = null;
                return;
            }
            CurrentImagePath = _assets?.ResolvePath(_properties.AssetId);
        }
    }
}

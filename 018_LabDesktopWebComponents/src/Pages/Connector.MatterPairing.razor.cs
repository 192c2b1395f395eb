using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Pairing;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Resources;

namespace Lab.Desktop.Web.Components.Pages;

public partial class Connector : ObservingComponent
{
	/// <summary>
	/// Whether this user may pair a Matter device, which adds a device to the
	/// device list and joins the home's network and so is held to the configure
	/// grant. Everyone else reads the saved configuration and sees editing and
	/// pairing disabled.
	/// </summary>
	public bool CanPairMatterDevice => Gate.Can(LocalPermission.ConnectorConfigure);

	/// <summary>
	/// The device name and setup code sent with a Matter pairing, bound in the
	/// pairing fields. The setup code is cleared in every finish path.
	/// </summary>
	public string MatterPairingName { get => _matterPairingName; set => _matterPairingName = value; }

	public string MatterSetupPayload { get => _matterSetupPayload; set => _matterSetupPayload = value; }

	/// <summary>Parent folder for an optional simulator database, or null to commission with no persistence.</summary>
	public string? MatterPairingFolderPath => _matterPairingFolderPath;

	/// <summary>
	/// The usable networks of the selected Matter driver, the kind the device needs
	/// chosen between. Empty when nothing is selected or the driver is some other kind.
	/// </summary>
	public IReadOnlyList<MatterNetworkNode> MatterPairingNetworks =>
		_selectedDriver is { IsMatter: true } matter ? matter.UsableMatterNetworks : [];

	/// <summary>The network the pairing joins: the one the operator picked, else the first.</summary>
	public MatterNetworkNode? MatterPairingNetwork => PickPairingNetwork(MatterPairingNetworks, _matterPairingNetworkId);

	public Guid MatterPairingNetworkId
	{
		// Gives Guid.Empty when the driver has no usable network, so the bound picker always has a
		// value.
		get => MatterPairingNetwork?.Id ?? Guid.Empty;
		// Stores the raw pick. The getter falls back to the first network if the pick is no longer
		// in the list.
		set => _matterPairingNetworkId = value;
	}

	/// <summary>True where the driver has more than one network and so needs one named.</summary>
	public bool ShowMatterNetworkPicker => ShowsNetworkPicker(MatterPairingNetworks.Count);

	/// <summary>
	/// With a single network there is nothing to choose, so the picker shows only from two networks
	/// up.
	/// </summary>
	internal static bool ShowsNetworkPicker(int usableNetworks) => usableNetworks > 1;

	/// <summary>
	/// A null or unknown pick falls back to the first usable network. An empty list gives null.
	/// </summary>
	internal static MatterNetworkNode? PickPairingNetwork(IReadOnlyList<MatterNetworkNode> usable, Guid? picked) =>
		usable.FirstOrDefault(network => network.Id == picked) ?? usable.FirstOrDefault();

	/// <summary>
	/// What the device will join, named by the network's stored name and worded by its kind.
	/// </summary>
	internal static string PairingNetworkLine(MatterNetworkNode network, IStringLocalizer text) =>
		network.IsWiFi
			? text["Pairing_JoinsWiFi", MatterNetworkDisplayName(network, text)].Value
			: text["Pairing_JoinsThread", MatterNetworkDisplayName(network, text)].Value;

	/// <summary>
	/// A network in the pairing picker, named and shown with its kind beside it.
	/// </summary>
	internal static string PairingNetworkOption(MatterNetworkNode network, IStringLocalizer text) =>
		text["Pairing_NetworkOption", MatterNetworkDisplayName(network, text), MatterNetworkKindName(network.Kind, text)].Value;

	/// <summary>
	/// Why a Matter device cannot be paired (null when one can): a network has to
	/// exist for it to join.
	/// </summary>
	internal static string? MatterNetworkMissingReason(bool hasUsableNetwork, IStringLocalizer text) =>
		hasUsableNetwork ? null : text["Matter_NeedsNetwork"].Value;

	/// <summary>Adding, locking, and a missing Matter network, the reasons refused before anything else runs.</summary>
	public string? PairDeviceBlockReason =>
		AddDeviceBlockReason ?? MatterNetworkMissingReason(_selectedDriver?.HasUsableMatterNetwork ?? false, L);

	/// <summary>
	/// The stage the pairing has reached, or null before one is running.
	/// </summary>
	public MatterPairingStage? CurrentMatterPairingStage => _matterPairingProgress?.Stage;

	/// <summary>One line for the pairing panel saying where it has got to.</summary>
	public string MatterPairingStatus => (_matterPairingProgress?.Stage) switch
	{
		MatterPairingStage.Validating => L["Matter_StageValidating"],
		MatterPairingStage.SearchingBluetooth => L["Matter_StageSearching"],
		MatterPairingStage.Pairing => L["Matter_StagePairing"],
		MatterPairingStage.ConfiguringNetwork => _matterPairingKind == MatterNetworkKind.WiFi
			? L["Matter_StageConfiguringWiFi"]
			: L["Matter_StageConfiguringThread"],
		MatterPairingStage.WaitingForNetwork => _matterPairingKind == MatterNetworkKind.WiFi
			? L["Matter_StageWaitingForWiFi"]
			: L["Matter_StageWaitingForThread"],
		MatterPairingStage.SavingFabric => L["Matter_StageSavingFabric"],
		MatterPairingStage.Completed => L["Matter_StageCompleted"],
		_ => L["Matter_StageReady"]
	};

	/// <summary>
	/// Holds the same conditions as MatterPairingBlockReason, so the button is enabled exactly when
	/// that reason is null.
	/// </summary>
	public bool CanSubmitMatterPairing =>
		!_isPairingMatter && CanPairMatterDevice && !EngineeringLocked &&
		MissingPairingField(_matterPairingName, _matterSetupPayload,
			hasNetwork: MatterPairingNetwork is not null, L) is null;

	/// <summary>
	/// The checks run in this order, and the first one that applies is the reason shown: already
	/// running, then role, then station lock, then the missing fields.
	/// </summary>
	public string? MatterPairingBlockReason =>
		_isPairingMatter ? L["Matter_AlreadyRunning"]
		: !CanPairMatterDevice ? L["Matter_RoleCannotConfigure"]
		: EngineeringLocked ? MutationBlockReason
		: MissingPairingField(_matterPairingName, _matterSetupPayload,
			hasNetwork: MatterPairingNetwork is not null, L);

	/// <summary>
	/// The reason a pairing cannot start, naming the first field that is empty,
	/// or null when they are all filled and a network is chosen. Separate from
	/// the role and lock checks.
	/// </summary>
	internal static string? MissingPairingField(string name, string setupPayload, bool hasNetwork, IStringLocalizer text) =>
		string.IsNullOrWhiteSpace(name)
			? text["Matter_NeedsName"]
			: string.IsNullOrWhiteSpace(setupPayload) ? text["Matter_NeedsSetupCode"] : MatterNetworkMissingReason(hasNetwork, text);

	/// <summary>Whether Cancel may stop a running pairing at its current stage.</summary>
	public bool CanCancelMatterPairing =>
		!_isPairingMatter || _matterPairingProgress?.CanCancel != false;

	/// <summary>
	/// Opens the form with no simulator folder, so commissioning runs with no persistence.
	/// </summary>
	public void OpenMatterPairingCommand() => OpenMatterPairing(null);

	private void OpenMatterPairing(string? folderPath)
	{
		if (ConfigureRefused())
		{
			return;
		}

		var driver = _selectedDriver;
		// Also refused while another operation on the driver is running.
		if (driver is null || driver.Kind != DriverKind.Matter || IsDriverOperationActive)
		{
			return;
		}

		// Nothing to commission it onto, so say so here rather than after the form is filled in.
		var missing = MatterNetworkMissingReason(driver.HasUsableMatterNetwork, L);
		if (missing is not null)
		{
			Report(missing);
			return;
		}

		ClearMatterPairingSecrets();
		_showMatterPairing = true;
		// The name is reset to the default on every open, so a name from an earlier pairing does
		// not carry over.
		_matterPairingName = L["Matter_DefaultDeviceName"].Value;
		_matterPairingFolderPath = folderPath;
		// No network chosen until the picker runs, so the one named by default is
		// the one it will join; a stale choice from an earlier pairing must not stand in.
		_matterPairingNetworkId = null;
		// Clears the steps left from an earlier run, so the status reads as ready.
		_matterPairingProgress = null;
	}

	public async Task PairMatterDeviceCommand()
	{
		if (ConfigureRefused())
		{
			return;
		}

		var driver = _selectedDriver;
		// CanSubmitMatterPairing is checked again at the press, since role, lock or fields may
		// have changed since the button was enabled.
		if (driver is null || driver.Kind != DriverKind.Matter || !CanSubmitMatterPairing)
		{
			return;
		}

		var network = MatterPairingNetwork?.ToPairingNetwork();
		if (network is null)
		{
			// Submit is already disabled here; this only matters if the list empties
			// between enabling it and pressing it.
			Report(L["Matter_NeedsNetwork"], isError: true);
			return;
		}

		// Kept for the status line, which words the network stages as Wi-Fi or Thread.
		_matterPairingKind = network.Kind;
		_isPairingMatter = true;
		_matterPairingCancellationRequested = false;
		// Shows the first stage at once, as cancellable, before the first progress report arrives.
		_matterPairingProgress = new MatterPairingProgress(MatterPairingStage.Validating, true);
		// A source left over from an earlier run is disposed before a new one replaces it, so none
		// stays undisposed.
		_matterPairingCts?.Dispose();
		_matterPairingCts = new CancellationTokenSource();
		// Kept in a local so the catch filter, the call and the finally all refer to this run's
		// source, even if the field is replaced or cleared in the meantime.
		var cancellation = _matterPairingCts;
		var request = new MatterPairingRequest(_matterSetupPayload, network);
		var progress = new Progress<MatterPairingProgress>(OnMatterPairingProgress);
		DeviceNode? paired = null;
		try
		{
			var result = await State.PairMatterDeviceAsync(
				driver, _matterPairingName, _matterPairingFolderPath, request, progress, cancellation.Token);
			// The setup code is dropped as soon as the call returns, before any result is examined
			// or reported.
			ClearMatterPairingSecrets();
			_showMatterPairing = false;
			// A null result means the call returned without producing a device node to select.
			if (result is not null)
			{
				// Walked below, once the status bar message is showing; walking here
				// would replace the tree while we still need to read it.
				paired = result;
				ReapplyFilterIfActive();
				Report(L["Matter_Paired", result.Name]);
			}
			else
			{
				Report(L["Matter_PairedWithoutDevice"], isError: true);
			}
		}
		catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
		{
			// Cancel is the operator stepping back, not a fault.
			ClearMatterPairingSecrets();
			_showMatterPairing = false;
			Report(L["Matter_Canceled"]);
		}
		catch (Exception exception) when (exception is EngineeringLockedException or StationReadOnlyException)
		{
			// Falls back to the exception's own message when there is no lock wording for it.
			Report(StationLockRefusalText.Of(exception, Vocabulary) ?? exception.Message, isError: true);
		}
		catch (MatterPairingException exception)
		{
			Report(MatterFailureText(exception, L), isError: true);
		}
		catch (Exception)
		{
			// This surface reports only that the operation stopped, without echoing
			// a payload or diagnostic.
			Report(L["Matter_FailedNothingSaved"], isError: true);
		}
		finally
		{
			// Every exit clears the setup code again here, including lock refusals and unexpected
			// faults, whose catches do not clear it themselves.
			ClearMatterPairingSecrets();
			_isPairingMatter = false;
			_matterPairingCancellationRequested = false;
			// A later pairing may already have put its own source in the field. Only clear the
			// field while it still holds this run's source, but always dispose this run's.
			if (ReferenceEquals(_matterPairingCts, cancellation))
			{
				_matterPairingCts = null;
			}
			cancellation.Dispose();
			// Once the component is disposed there is nothing left to render, so the render
			// request is skipped.
			if (!_componentDisposed)
			{
				// InvokeAsync runs StateHasChanged on the component's dispatcher, which the code
				// after the await may not be on.
				await InvokeAsync(StateHasChanged);
			}
		}

		// Only now, with the status bar message showing, hand discovery to the arrived device.
		if (paired is not null && !_componentDisposed)
		{
			// This runs after the finally, so the pairing flags are already reset and the page
			// re-rendered before discovery starts on the new device.
			await HandOffPairedDeviceAsync(driver, paired);
		}
	}

	/// <summary>
	/// Leaves a commissioned device selected. A driver that shows no discover
	/// control lands on the device; one that does selects its group, marks the
	/// device, and discovers it.
	/// </summary>
	private async Task HandOffPairedDeviceAsync(DriverGroupNode driver, DeviceNode paired)
	{
		if (!driver.ShowDiscover)
		{
			LandOn(paired);
			return;
		}

		SelectDriverGroup(driver);
		MarkWhereItStands(paired);
		await DiscoverPairedAsync(paired);
	}

	public void CancelMatterPairingCommand()
	{
		if (_isPairingMatter)
		{
			// A second press while a cancel is pending is ignored, as is a press at a stage that
			// reports it cannot be cancelled.
			if (!CanCancelMatterPairing || _matterPairingCancellationRequested)
			{
				return;
			}

			_matterPairingCancellationRequested = true;
			// The awaiting command sees the cancellation, reports it as cancelled, and resets the
			// flags in its finally.
			_matterPairingCts?.Cancel();
			return;
		}

		// With nothing running, Cancel just closes the panel and drops the setup code and any
		// stale progress.
		ClearMatterPairingSecrets();
		_matterPairingProgress = null;
		_showMatterPairing = false;
	}

	/// <summary>
	/// Whether the pairing has reached <paramref name="stage"/>, for the card's
	/// step indicator.
	/// </summary>
	public bool IsMatterPairingStepReached(MatterPairingStage stage) =>
		_matterPairingProgress is { } progress && (int)progress.Stage >= (int)stage;

	void OnMatterPairingProgress(MatterPairingProgress progress)
	{
		// Stored even after dispose; only the render is skipped.
		_matterPairingProgress = progress;
		if (!_componentDisposed)
		{
			// Progress<T> calls this on the context captured when it was built. The render is
			// fire-and-forget so a slow render never holds up the progress report.
			_ = InvokeAsync(StateHasChanged);
		}
	}

	/// <summary>
	/// The sentence for a failed pairing, worded by what went wrong rather than by
	/// the raw status, and naming the node id when the device was already commissioned.
	/// </summary>
	internal static string MatterFailureText(MatterPairingException exception, IStringLocalizer text)
	{
		var description = exception.Failure switch
		{
			MatterPairingFailure.InvalidSetupCode => text["Matter_FailInvalidSetupCode"],
			MatterPairingFailure.InvalidThreadDataset => text["Matter_FailInvalidThreadDataset"],
			MatterPairingFailure.InvalidWiFiCredentials => text["Matter_FailInvalidWiFiCredentials"],
			MatterPairingFailure.BluetoothUnavailable => text["Matter_FailBluetoothUnavailable"],
			MatterPairingFailure.BluetoothPermissionDenied => text["Matter_FailBluetoothPermissionDenied"],
			MatterPairingFailure.BluetoothDisabled => text["Matter_FailBluetoothDisabled"],
			MatterPairingFailure.DeviceNotFound => text["Matter_FailDeviceNotFound"],
			MatterPairingFailure.SetupCodeRejected => text["Matter_FailSetupCodeRejected"],
			MatterPairingFailure.DeviceNeedsWiFi => text["Matter_FailDeviceNeedsWiFi"],
			MatterPairingFailure.DeviceNeedsThread => text["Matter_FailDeviceNeedsThread"],
			MatterPairingFailure.DeviceUsesEthernet => text["Matter_FailDeviceUsesEthernet"],
			MatterPairingFailure.DeviceNetworkNotReported => text["Matter_FailDeviceNetworkNotReported"],
			MatterPairingFailure.WiFiNetworkNotFound => text["Matter_FailWiFiNetworkNotFound"],
			MatterPairingFailure.WiFiAuthenticationFailed => text["Matter_FailWiFiAuthenticationFailed"],
			MatterPairingFailure.NetworkJoinFailed => exception.CommissionedNodeId is null
				? text["Matter_FailNetworkRefused"]
				: text["Matter_FailNetworkJoinFailed"],
			MatterPairingFailure.OperationalSessionFailed => text["Matter_FailOperationalSessionFailed"],
			MatterPairingFailure.FabricPersistenceFailed => exception.CommissionedNodeId is null
				? text["Matter_FailFabricBeforeStart"]
				: text["Matter_FailFabricAfterCommissioning"],
			MatterPairingFailure.CommissioningBusy => text["Matter_FailCommissioningBusy"],
			_ => exception.CommissionedNodeId is null ? text["Matter_FailedNothingSaved"] : text["Matter_FailAfterCommissioning"]
		};
		// The node id is written as 16 upper-case hex digits, zero padded; for example 0x1A reads
		// "000000000000001A".
		return exception.CommissionedNodeId is { } nodeId
			? text["Matter_FailWithNodeId", description, nodeId.ToString("X16")].Value
			: description;
	}

	private void ClearMatterPairingSecrets()
	{
		_matterSetupPayload = string.Empty;
	}

	/// <summary>
	/// Best-effort cancellation on dispose so commissioning stops if the user leaves.
	/// </summary>
	private void CancelMatterPairingOnDispose()
	{
		// The running command's finally disposes this source, so it is only cancelled here.
		_matterPairingCts?.Cancel();
		ClearMatterPairingSecrets();
	}

	/// <summary>The chosen network when the driver still has it, else null; a list refresh drops a removed one.</summary>
	public MatterNetworkNode? SelectedMatterNetwork(DriverGroupNode driver) =>
		_selectedMatterNetwork is { } network && driver.MatterNetworks.Contains(network) ? network : null;

	/// <summary>
	/// Compared by reference, so only the very node that was chosen counts as selected.
	/// </summary>
	public bool IsMatterNetworkSelected(MatterNetworkNode network) => ReferenceEquals(_selectedMatterNetwork, network);

	/// <summary>Chooses the network a remove would take.</summary>
	public void SelectMatterNetwork(MatterNetworkNode network) => _selectedMatterNetwork = network;

	/// <summary>Why a network cannot be added on this PC by the current state.</summary>
	public string? MatterNetworkAddReason => ConfigureSituationReason;

	/// <summary>Why the selected network cannot be removed, or null when it can.</summary>
	public string? MatterNetworkRemoveReason(DriverGroupNode driver) =>
		RemoveMatterNetworkReason(SelectedMatterNetwork(driver) is not null, ConfigureSituationReason, L);

	/// <summary>
	/// A situation reason such as the lock takes priority over having no network selected.
	/// </summary>
	internal static string? RemoveMatterNetworkReason(bool networkSelected, string? situation, IStringLocalizer text) =>
		situation ?? (networkSelected ? null : text["MatterNetworks_RemoveNoneSelected"].Value);

	public async Task AddMatterWiFiNetworkCommand(DriverGroupNode driver) =>
		await AddMatterNetworkAsync(driver, asThread: false);

	public async Task AddMatterThreadNetworkCommand(DriverGroupNode driver) =>
		await AddMatterNetworkAsync(driver, asThread: true);

	private async Task AddMatterNetworkAsync(DriverGroupNode driver, bool asThread)
	{
		if (ConfigureRefused())
		{
			return;
		}

		var added = asThread
			? await State.AddMatterThreadNetworkAsync(driver)
			: await State.AddMatterWiFiNetworkAsync(driver);
		// A null result leaves the current selection as it was.
		if (added is not null)
		{
			_selectedMatterNetwork = added;
			// The new row is both selected and revealed, so the operator can edit it straight
			// away.
			_revealRow = added;
		}
	}

	public async Task RemoveSelectedMatterNetworkCommand(DriverGroupNode driver)
	{
		if (ConfigureRefused())
		{
			return;
		}

		// A refresh may have dropped the chosen network, so it is looked up again against the
		// driver's list.
		if (SelectedMatterNetwork(driver) is not { } network)
		{
			Report(L["MatterNetworks_RemoveNoneSelected"]);
			return;
		}

		var name = MatterNetworkDisplayName(network, L);
		// If the operator declines, nothing is removed and nothing is reported.
		if (!await _confirm.ConfirmAsync(L["MatterNetworks_Remove"],
				L[network.IsWiFi ? "MatterNetworks_RemoveConfirmWiFi" : "MatterNetworks_RemoveConfirmThread", name]))
		{
			return;
		}

		if (await State.RemoveMatterNetworkAsync(network))
		{
			// The confirm dialog is awaited, and the selection may have moved on meanwhile, so it
			// is cleared only if it still points at the removed network.
			if (ReferenceEquals(_selectedMatterNetwork, network))
			{
				_selectedMatterNetwork = null;
			}

			Report(L["MatterNetworks_Removed", name]);
		}
	}

	/// <summary>
	/// Edits are taken in memory and written by the scheduled save. Refused while
	/// the configuration cannot be edited.
	/// </summary>
	public void SetMatterNetworkName(MatterNetworkNode network, string value)
	{
		// While the configuration cannot be edited the value is dropped, and the node is neither
		// changed nor scheduled for saving.
		if (ConfigureEditRefused())
		{
			return;
		}

		network.Name = value;
		// Each keystroke only schedules the write; the node already holds the new value in memory.
		State.ScheduleSave(network);
	}

	public void SetMatterWiFiPassword(MatterNetworkNode network, string value)
	{
		if (ConfigureEditRefused())
		{
			return;
		}

		network.WiFiPassword = value;
		State.ScheduleSave(network);
	}

	public void SetMatterThreadDataset(MatterNetworkNode network, string value)
	{
		if (ConfigureEditRefused())
		{
			return;
		}

		network.ThreadOperationalDataset = value;
		State.ScheduleSave(network);
	}

	/// <summary>A network without a stored name reads as its unnamed placeholder.</summary>
	internal static string MatterNetworkDisplayName(MatterNetworkNode network, IStringLocalizer text) =>
		string.IsNullOrEmpty(network.StoredName) ? text["MatterNetworks_Unnamed"].Value : network.StoredName;

	internal static string MatterNetworkKindName(MatterNetworkKind kind, IStringLocalizer text) =>
		kind == MatterNetworkKind.WiFi ? text["MatterNetworks_KindWiFi"].Value : text["MatterNetworks_KindThread"].Value;

	/// <summary>
	/// A network with a recorded refusal shows that refusal's text instead of ready.
	/// </summary>
	internal static string MatterNetworkStateText(MatterNetworkNode network, IStringLocalizer text) =>
		network.Missing is { } refusal
			? MatterNetworkRefusalText(refusal, network.Kind, text)
			: text["MatterNetworks_Ready"].Value;

	/// <summary>Refusals that point at the network's name.</summary>
	internal static bool IsMatterNetworkNameRefusal(MatterNetworkRefusalReason reason) =>
		reason is MatterNetworkRefusalReason.NameRequired or MatterNetworkRefusalReason.NameTaken
			or MatterNetworkRefusalReason.WiFiNameTooLong;

	internal static string MatterNetworkRefusalText(MatterNetworkRefusal refusal, MatterNetworkKind kind, IStringLocalizer text) =>
		refusal.Reason switch
		{
			MatterNetworkRefusalReason.NameRequired => kind == MatterNetworkKind.WiFi
				? text["MatterNetworks_RefusalWiFiNameRequired"].Value : text["MatterNetworks_RefusalThreadNameRequired"].Value,
			MatterNetworkRefusalReason.NameTaken => text["MatterNetworks_RefusalNameTaken"].Value,
			MatterNetworkRefusalReason.WiFiNameTooLong => text["MatterNetworks_RefusalWiFiNameTooLong"].Value,
			MatterNetworkRefusalReason.WiFiPasswordLength => text["MatterNetworks_RefusalWiFiPasswordLength"].Value,
			MatterNetworkRefusalReason.WiFiPasswordCharacters => text["MatterNetworks_RefusalWiFiPasswordCharacters"].Value,
			MatterNetworkRefusalReason.ThreadDatasetRequired => text["MatterNetworks_RefusalDatasetRequired"].Value,
			MatterNetworkRefusalReason.ThreadDatasetNotHexadecimal => text["MatterNetworks_RefusalDatasetNotHexadecimal"].Value,
			MatterNetworkRefusalReason.ThreadDatasetTooLong => text["MatterNetworks_RefusalDatasetTooLong"].Value,
			MatterNetworkRefusalReason.ThreadDatasetMalformed => text["MatterNetworks_RefusalDatasetMalformed"].Value,
			MatterNetworkRefusalReason.ThreadDatasetDuplicateElement => text["MatterNetworks_RefusalDatasetDuplicateElement"].Value,
			MatterNetworkRefusalReason.ThreadDatasetMissingElement => text["MatterNetworks_RefusalDatasetMissingElement", refusal.ThreadElement ?? string.Empty].Value,
			MatterNetworkRefusalReason.ThreadDatasetInvalidElement => text["MatterNetworks_RefusalDatasetInvalidElement", refusal.ThreadElement ?? string.Empty].Value,
			MatterNetworkRefusalReason.SecretUnreadable => kind == MatterNetworkKind.WiFi
				? text["MatterNetworks_RefusalPasswordUnreadable"].Value : text["MatterNetworks_RefusalDatasetUnreadable"].Value,
			_ => refusal.ToString()
		};

	[Inject] private ModbusServerWorkspace ModbusWorkspace { get; set; } = null!;
	[Inject] private IStringLocalizer<ModbusServerStrings> ModbusText { get; set; } = null!;
}

namespace Lab.Desktop.Web.Components.Logic;

/// <summary>
/// The identity key the symbol inspector keys on: the slot's memory-element index and name.
/// </summary>
/// <remarks>
/// The record equality is the regeneration identity: the slot is re-read only when its
/// index or name changes.
/// </remarks>
internal readonly record struct SymbolInspectorSlotKey(int Index, string Name);

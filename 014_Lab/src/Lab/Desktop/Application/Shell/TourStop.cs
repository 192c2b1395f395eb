namespace Lab.Desktop.Application.Shell;

using Lab.Desktop.Domain.Features.LocalUsers.Primitives;

/// <summary>
/// One stop on a guided tour - the plain description of the tour, as opposed to the walker
/// that steps through it. Beyond its number, key and anchor, a stop may name a <c>Route</c>
/// to walk to and may gate itself on a <c>Permission</c> capability.
/// </summary>
/// <param name="Number">The badge number shown on the stop and on its marker.</param>
/// <param name="Id">Stable key - <c>Shell.Tour.{Id}.*</c> in the language store.</param>
/// <param name="Area">The app section the stop explains.</param>
/// <param name="Route">Where the tour walks first - a registered section route.</param>
/// <param name="Anchor">The stop's <c>Id.*</c> anchor on the target page, or the menu-tab name.</param>
/// <param name="Kind">Which marker shape points at the anchor.</param>
/// <param name="Access">The permission atom the stop is gated on. Null - the stop is for
/// everyone.</param>
/// <param name="Clip">The demo clip taken instead of a guided run for a stop nothing walks;
/// null for the stops the walker drives.</param>
/// <param name="Conversation">The stop is the Assistant itself, whose marker is meant for a
/// live pass.</param>
/// <param name="HiddenOnPublishedDemo">The page's own anchor is hidden in the published
/// demo. A deployed product has nothing hidden.</param>
public sealed record TourStop(
   int Number,
   string Id,
   TourArea Area,
   string Route,
   string Anchor,
   TourStopKind Kind,
   LocalPermission? Access,
   string? Clip = null,
   bool Conversation = false,
   bool HiddenOnPublishedDemo = false)
{
   /// <summary>
   /// Marks that the stop was narrated in place, so a renderer can skip its animated seek for
   /// that stop. A property rather than a constructor parameter, so every stops table stays as
   /// it is - the record's own <c>with</c> clone keeps the flag portable.
   /// </summary>
   public bool ShownInPlace { get; init; }
}

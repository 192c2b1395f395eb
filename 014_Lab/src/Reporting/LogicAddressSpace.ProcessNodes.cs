/*
 * Resolves and browses logic addresses for two areas: named user assets (images, icons and
 * colors), and the LastRun and Procedure.Metadata data of a process unit. Asset lookups read a
 * snapshot of registrations. The snapshot is cached under cacheLock and dropped by versioned
 * change notifications from a user-asset service that is resolved lazily. A registered name is
 * tried first, and icons and colors fall back to bundled catalogs. Process browsing builds folder
 * and point nodes from the process model's metadata fields, evaluations and criteria.
 * ResolveLastRunPoint builds handles whose delegates read values out of run snapshots through
 * CreateHandleFromProcess.
 */
using Admission;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Services.Logic;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Features.UserAssets;
using Lab.Desktop.Domain.Features.UserAssets.Abstractions;
using Lab.Desktop.Domain.Features.UserAssets.Primitives;
using Microsoft.Extensions.DependencyInjection;

namespace Reporting
{
    internal sealed partial class LogicAddressSpace : ILogicAddressSpace, IDisposable
    {
        /// <summary>
        /// Turns each name into a leaf point node under the given path, all sharing one data type.
        /// For names A and B under a path P, the result holds P with A appended and P with B
        /// appended, in input order, and none has children.
        /// </summary>
        private static LogicBrowseNode[] BuildNodes(LogicAddress path, IEnumerable<string> names, ApplicationDataType picture)
        {
            return names.Select(name => new LogicBrowseNode(
                    name,
                    LogicNodeKind.Point,
                    path.Append(name),
                    path.Append(name).ToExpressionText(),
                    false,
                    picture))
                .ToArray();
        }

        private LogicPointHandle? ResolvePoint(string folder, string key)
        {
            // Only these three folder names resolve, compared case-sensitively; any other folder
            // yields null. Names are matched in their segment form, so the bracket-quoted name
            // ("Tank warn") and the segment the pages show (Tank_warn) reach the same asset.
            key = FormatSegment(key);
            switch (folder)
            {
                case "Images":
                    return this.ResolveImagePoint(key);
                case "Icons":
                    return this.ResolveIconPoint(key);
                case "Colors":
                    return this.ResolveColorPoint(key);
            }
            return null;
        }

        private LogicPointHandle? ResolveImagePoint(string key)
        {
            // The first registration whose segment form matches wins, ordinal and
            // case-sensitive; later duplicates are never read.
            var asset = this.GetAssetsOfKind(UserAssetKind.Image).FirstOrDefault(found =>
                string.Equals(FormatSegment(found.Name), key, StringComparison.Ordinal));
            // The read delegate captures the asset, so each read returns the id of the asset
            // resolved, not a later registration: an image is read by its id.
            return asset == null ? null : CreatePointHandle(() => asset.Id.ToString(), ApplicationDataType.Image);
        }

        /// <summary>
        /// Wraps a read delegate in a handle whose first and fourth constructor arguments are null
        /// and whose third delegate always returns true. AssetPicture records the data type the
        /// caller passes, which here is Image or Color.
        /// </summary>
        private static LogicPointHandle CreatePointHandle(Func<object?> read, ApplicationDataType picture)
        {
            return new LogicPointHandle(null, read, () => true, null)
            {
                AssetPicture = picture
            };
        }

        /// <summary>
        /// The registered icon markup, sanitized, or — when nothing readable is
        /// registered under the segment — the bundled glyph with that name.
        /// </summary>
        private LogicPointHandle? ResolveIconPoint(string segment)
        {
            // Uses the same first-match, ordinal, segment-form rule as images.
            var asset = this.GetAssetsOfKind(UserAssetKind.Icon).FirstOrDefault(found =>
                string.Equals(FormatSegment(found.Name), segment, StringComparison.Ordinal));
            if (asset != null)
            {
                var markup = asset.Value;
                // A registration with a null Value falls through to the bundled glyph. A
                // registration whose markup sanitizes to nothing returns null without any
                // fallback, so it hides a bundled glyph of the same name.
                if (markup != null)
                {
                    // Sanitizing runs once, when the point resolves, and the delegate returns that
                    // same string on every read; a later edit reaches readers only through a new
                    // resolve.
                    var sanitized = SvgSanitizer.SanitizeOrEmpty(markup);
                    if (sanitized.Length != 0)
                        return CreatePointHandle(() => sanitized, ApplicationDataType.Image);
                    return null;
                }
            }

            // Looked up with the key already in segment form, so bundled glyphs are addressed the
            // same way as registrations.
            var resource = FluentIconCatalog.FindBySegment(segment);
            return resource == null ? null : CreatePointHandle(() => resource.Svg, ApplicationDataType.Image);
        }

        /// <summary>
        /// A registered value is handed out as-is, with no check that it is a valid hex colour. A
        /// registration with a null Value falls back to the built-in colour of that name.
        /// </summary>
        private LogicPointHandle? ResolveColorPoint(string segment)
        {
            var asset = this.GetAssetsOfKind(UserAssetKind.Color).FirstOrDefault(found =>
                string.Equals(FormatSegment(found.Name), segment, StringComparison.Ordinal));
            if (asset != null)
            {
                var hex = asset.Value;
                if (hex != null)
                    return CreatePointHandle(() => hex, ApplicationDataType.Color);
            }

            // Built-in names are converted to segment form before the ordinal comparison. The
            // first match in ColorCatalog.All order wins.
            var color = ColorCatalog.All
                .FirstOrDefault(found => string.Equals(TagAddressing.Segment(found.Name), segment, StringComparison.Ordinal));
            return color == null ? null : CreatePointHandle(() => color.Hex, ApplicationDataType.Color);
        }

        /// <summary>
        /// The registrations in one category, in the order the service returns
        /// them. A provider without any registration yields nothing rather than
        /// failing.
        /// </summary>
        private IEnumerable<UserAsset> GetAssetsOfKind(UserAssetKind kind) =>
            this.AssetSnapshot.Where(asset => asset.Kind == kind);

        /// <summary>
        /// Every comparison between a requested key and a stored name goes through this, so both
        /// sides are compared in the same form.
        /// </summary>
        private static string FormatSegment(string key) => TagAddressing.Segment(key);

        /// <summary>
        /// The operator-registered names of one kind, followed by the built-in
        /// names that no registration already covers.
        /// </summary>
        private IEnumerable<string> MergeAssetNames(IEnumerable<string> owned, UserAssetKind kind)
        {
            // The registered names are returned raw, and duplicates are kept, while the lookup set
            // holds their segment forms.
            var user = this.GetAssetsOfKind(kind).Select(asset => asset.Name).ToList();
            var present = user.Select(FormatSegment).ToHashSet(StringComparer.Ordinal);
            // Registered names come first. A built-in name is dropped only when it equals,
            // ordinally, the segment form of some registered name, so built-in names must already
            // be in segment form to be hidden.
            return user.Concat(owned.Where(name => !present.Contains(name)));
        }

        /// <summary>
        /// Resolves the user-asset service the first time it is needed, never
        /// caching a transient failure. Returns <c>null</c> while no service is
        /// registered or once the space is disposed; the next read asks again
        /// and picks the registration up then.
        /// </summary>
        private IUserAssetService? GetUserAssetService()
        {
            // Fast path: a service already published is returned without taking assetLock.
            lock (cacheLock)
            {
                var cached = userAssetService;
                if (cached != null)
                    return cached;
                if (disposed)
                    return null;
            }

            // assetLock serializes resolution, so only one caller queries the provider and
            // subscribes. The state is re-checked inside because another caller may have finished
            // while this one waited.
            lock (assetLock)
            {
                lock (cacheLock)
                {
                    var resolved = userAssetService;
                    if (resolved != null)
                        return resolved;
                    if (disposed)
                        return null;
                }

                // The provider is queried while only assetLock is held, never cacheLock. The fast
                // path and the snapshot readers therefore never wait on this call.
                var service = serviceProvider.GetService<IUserAssetService>();
                if (service == null)
                    return null;   // not configured yet: leave it to the next read

                // The handler is attached before the service is published. If the space was
                // disposed in between, it is detached again, so a disposed space never keeps a
                // subscription.
                service.Changed += OnUserAssetsChanged;
                // cacheLock is always taken inside assetLock here, never the other way round;
                // acquiring them in reverse order elsewhere could deadlock.
                lock (cacheLock)
                {
                    if (disposed)
                    {
                        service.Changed -= OnUserAssetsChanged;
                        return null;
                    }
                    userAssetService = service;
                }
                return service;
            }
        }

        /// <summary>
        /// Discards the cached asset snapshot and invalidates the cache. The
        /// version is bumped under the lock so a read that began querying the
        /// old registrations cannot republish its result after this drop.
        /// </summary>
        private void OnUserAssetsChanged(object? sender, EventArgs e)
        {
            lock (cacheLock)
            {
                assetSnapshotCache = null;
                assetVersion++;
            }
            // Runs after cacheLock is released, so the lock is not held while the other cache is
            // cleared.
            this.InvalidateCache();
        }

        /// <summary>
        /// The user-asset entries, snapshotted until the registrations change.
        /// Cached only once the service has resolved, and never across a change
        /// notification.
        /// </summary>
        private IReadOnlyList<UserAsset> AssetSnapshot
        {
            get
            {
                // The version is captured together with the cache check, and that captured value
                // decides later whether the fetched list may be cached.
                int generation;
                lock (cacheLock)
                {
                    if (assetSnapshotCache != null)
                        return assetSnapshotCache;
                    generation = assetVersion;
                }

                // Called outside cacheLock because it can take assetLock, and taking that after
                // cacheLock would invert the lock order.
                var service = GetUserAssetService();
                // The empty result is not cached, so a service registered later is picked up on
                // the next read.
                if (service == null)
                    return Array.Empty<UserAsset>();

                // GetAll runs outside the locks, so a change notification can arrive while it is
                // in progress.
                var assets = service.GetAll();
                lock (cacheLock)
                {
                    // For example, a reader captures version 3, a change bumps the version to 4
                    // during GetAll, and the reader still returns its list but does not cache it,
                    // so the next read queries the service again.
                    if (generation == assetVersion)
                        assetSnapshotCache = assets;
                    return assets;
                }
            }
        }

        /// <summary>Names of the fixed points on <c>LastRun</c>.</summary>
        internal static IReadOnlyList<string> LastRunPointNames
        {
            get
            {
                // A fresh list is built on each access from the first element of every definition,
                // in definition order.
                var names = new List<string>();
                names.AddRange(LastRunPointDefinitions.Select(point => point.Item1));
                return new ListReadOnlyWrapper<string>(names);
            }
        }

        /// <summary>Names of the fixed points on a criterion result.</summary>
        internal static IReadOnlyList<string> CriterionResultPointNames
        {
            get
            {
                // Same construction as LastRunPointNames, over the criterion definitions.
                var names = new List<string>();
                names.AddRange(CriterionPointDefinitions.Select(point => point.Item1));
                return new ListReadOnlyWrapper<string>(names);
            }
        }

        /// <summary>
        /// True when <paramref name="path"/> lies below the <c>LastRun</c> node
        /// of a unit.
        /// </summary>
        private static bool IsLastRunAddress(LogicAddress path)
        {
            // Requires at least four segments, so the LastRun node itself, as in
            // Model.Unit.LastRun, is excluded and only addresses below it match.
            return path.Segments.Count >= 4 &&
                string.Equals(path.Segments[2], "LastRun", StringComparison.Ordinal);
        }

        /// <summary>
        /// True when <paramref name="path"/> is a field of the authored metadata:
        /// <c>Procedure.Metadata.&lt;name&gt;</c>.
        /// </summary>
        private static bool IsMetadataProcedureAddress(LogicAddress path)
        {
            // Exactly five segments: a single field under Model.Unit.Procedure.Metadata. The
            // four-segment folder itself does not match.
            return path.Segments.Count == 5 &&
                string.Equals(path.Segments[2], "Procedure", StringComparison.Ordinal) &&
                string.Equals(path.Segments[3], "Metadata", StringComparison.Ordinal);
        }

        private IReadOnlyList<LogicBrowseNode>? BrowseProcessNodes(LogicAddress path, IReadOnlyList<ProcessModel> processes)
        {
            // A null result means this method does not handle the path. An empty list means the
            // path is handled but has nothing under it.
            var segments = path.Segments;
            if (segments.Count < 3)
                return null;

            // Segment 0 names the model, segment 1 the unit, and segment 2 selects the branch.
            var lastRunNode = string.Equals(segments[2], "LastRun", StringComparison.Ordinal);
            // Under Procedure only the Metadata folder itself, at exactly four segments, is
            // browsed here; every other Procedure path returns null.
            var fixedMetadataNode = segments.Count == 4 &&
                string.Equals(segments[2], "Procedure", StringComparison.Ordinal) &&
                string.Equals(segments[3], "Metadata", StringComparison.Ordinal);
            if (!lastRunNode && !fixedMetadataNode)
                return null;

            var model = FindModelByName(processes, segments[0]);
            // The unit is matched through UnitSegmentFilter against the whole address. An unknown
            // model or unit yields an empty list rather than null, so the path is still treated as
            // handled.
            if (model == null || !model.Units.Any(new UnitSegmentFilter { Address = path }.MatchesUnitSegment))
                return Array.Empty<LogicBrowseNode>();

            // Procedure.Metadata lists the same field folders as LastRun.Metadata.
            if (fixedMetadataNode)
                return CreateMetadataFieldNodes(path, model);

            switch (segments.Count)
            {
                // The LastRun node itself lists the Metadata and Evaluations folders first, each
                // flagged as having children only when the model defines entries, followed by the
                // fixed LastRun points.
                case 3:
                {
                    var metadataNode = new LogicBrowseNode(
                        "Metadata",
                        LogicNodeKind.Folder,
                        path.Append("Metadata"),
                        path.Append("Metadata").ToExpressionText(),
                        GetMetadataFields(model).Count > 0);
                    var evaluationsNode = new LogicBrowseNode(
                        "Evaluations",
                        LogicNodeKind.Folder,
                        path.Append("Evaluations"),
                        path.Append("Evaluations").ToExpressionText(),
                        GetEvaluations(model).Count > 0);
                    return new ArrayReadOnlyList<LogicBrowseNode>(new[] { metadataNode, evaluationsNode }
                        .Concat(CreatePointNodes(path, LastRunPointDefinitions))
                        .ToArray());
                }
                case 4 when string.Equals(segments[3], "Metadata", StringComparison.Ordinal):
                    return CreateMetadataFieldNodes(path, model);
                case 4 when string.Equals(segments[3], "Evaluations", StringComparison.Ordinal):
                    var evaluations = new List<LogicBrowseNode>();
                    // Evaluation folders come in ordinal name order and are always flagged as
                    // having children, even when an evaluation has no criteria.
                    evaluations.AddRange(GetEvaluations(model).Select(evaluation => new LogicBrowseNode(
                        evaluation.Name,
                        LogicNodeKind.Folder,
                        path.Append(evaluation.Name),
                        path.Append(evaluation.Name).ToExpressionText(),
                        true)));
                    return new ListReadOnlyWrapper<LogicBrowseNode>(evaluations);
                // Segment 4 names the evaluation; an unknown name gives an empty list.
                case 5
                    when string.Equals(segments[3], "Evaluations", StringComparison.Ordinal):
                    var evaluationByName = ProcessTagAddresses.FindEvaluation(model, segments[4]);
                    if (evaluationByName == null)
                        return Array.Empty<LogicBrowseNode>();

                    var criteria = new List<LogicBrowseNode>();
                    criteria.AddRange(GetCriteria(model, evaluationByName).Select(criterion => new LogicBrowseNode(
                        criterion.Name,
                        LogicNodeKind.Folder,
                        path.Append(criterion.Name),
                        path.Append(criterion.Name).ToExpressionText(),
                        true)));
                    return new ListReadOnlyWrapper<LogicBrowseNode>(criteria);
                // A criterion folder, such as Model.Unit.LastRun.Evaluations.E.C, lists the fixed
                // criterion points once both names resolve against the model.
                case 6
                    when string.Equals(segments[3], "Evaluations", StringComparison.Ordinal):
                    var evaluation = ProcessTagAddresses.FindEvaluation(model, segments[4]);
                    if (evaluation == null || ProcessTagAddresses.FindCriterion(model, evaluation, segments[5]) == null)
                        return Array.Empty<LogicBrowseNode>();
                    return CreatePointNodes(path, CriterionPointDefinitions);
            }
            // Any other depth or folder name under LastRun, such as a seven-segment point address,
            // yields an empty list.
            return Array.Empty<LogicBrowseNode>();
        }

        private static LogicBrowseNode CreateMetadataNode(LogicAddress path, ProcessModel? model)
        {
            // With a null model the folder is still returned but flagged as having no children.
            return new LogicBrowseNode(
                "Metadata",
                LogicNodeKind.Folder,
                path.Append("Metadata"),
                path.Append("Metadata").ToExpressionText(),
                model != null && GetMetadataFields(model).Count > 0);
        }

        private static IReadOnlyList<LogicBrowseNode> CreateMetadataFieldNodes(LogicAddress path, ProcessModel model)
        {
            var children = new List<LogicBrowseNode>();
            // Each field becomes a folder node flagged as having children, in the order
            // GetMetadataFields gives.
            children.AddRange(GetMetadataFields(model).Select(metadataField => new LogicBrowseNode(
                metadataField.Name,
                LogicNodeKind.Folder,
                path.Append(metadataField.Name),
                path.Append(metadataField.Name).ToExpressionText(),
                true)));
            return new ListReadOnlyWrapper<LogicBrowseNode>(children);
        }

        private static LogicBrowseNode CreateNode(string name, LogicAddress address, bool hasChildren)
        {
            // The expression text comes from the address passed in, so the caller controls the
            // whole path.
            return new LogicBrowseNode(
                name,
                LogicNodeKind.Folder,
                address,
                address.ToExpressionText(),
                hasChildren);
        }

        private static LogicBrowseNode[] CreatePointNodes(
            LogicAddress path,
            (string Name, ApplicationDataType DataType)[] points)
        {
            // The nodes follow the order of the definition array, and each carries its
            // definition's data type.
            return points
                .Select(point => new LogicBrowseNode(
                    point.Name,
                    LogicNodeKind.Point,
                    path.Append(point.Name),
                    path.Append(point.Name).ToExpressionText(),
                    false,
                    point.DataType))
                .ToArray();
        }

        private static IReadOnlyList<MetadataField> GetMetadataFields(ProcessModel model)
        {
            var metadata = new List<MetadataField>();
            // Fields are sorted by Order, with ties broken by ordinal name; null entries are
            // filtered out before sorting, so the key selectors see only real entries.
            metadata.AddRange(model.MetadataFields
                .Where(field => field != null)
                .OrderBy(field => field.Order)
                .ThenBy(field => field.Name, StringComparer.Ordinal));
            return new ListReadOnlyWrapper<MetadataField>(metadata);
        }

        private static IReadOnlyList<EvaluationDefinition> GetEvaluations(ProcessModel model)
        {
            var evaluations = new List<EvaluationDefinition>();
            // Null entries are dropped and the rest are sorted ordinally by name, which fixes the
            // browse order of evaluation folders.
            evaluations.AddRange(model.Evaluations
                .Where(evaluation => evaluation != null)
                .OrderBy(evaluation => evaluation.Name, StringComparer.Ordinal));
            return new ListReadOnlyWrapper<EvaluationDefinition>(evaluations);
        }

        private static IReadOnlyList<EvaluationCriterion> GetCriteria(ProcessModel model, EvaluationDefinition evaluation)
        {
            var criteria = new List<EvaluationCriterion>();
            // The evaluation's own OrderedCriteria order is kept and only null entries are
            // removed; nothing is re-sorted here.
            criteria.AddRange(evaluation.OrderedCriteria
                .Where(criterion => criterion != null));
            return new ListReadOnlyWrapper<EvaluationCriterion>(criteria);
        }

        /// <summary>
        /// Resolves a <c>LastRun…</c> point of the unit an address names, or
        /// <c>null</c> when there is no run or the address names no point.
        /// </summary>
        private LogicPointHandle? ResolveLastRunPoint(LogicAddress path)
        {
            // With no process service, or an address that resolves to no model and unit, the point
            // does not exist and null is returned.
            var service = this.ProcessOrNull;
            if (service == null || this.ResolveUnitContext(path) is not { } context)
                return null;

            var (model, unit) = context;
            // The handle reads run data by the unit's id, not by the names used in the address.
            var identity = unit.Id;
            var segments = path.Segments;
            switch (segments.Count)
            {
                case 4:
                    // Four segments address a fixed LastRun point, such as Model.Unit.LastRun.X.
                    // The name must match a definition ordinally, and ResolveRunSnapshotReader
                    // picks the reader for that name.
                    if (!LastRunPointDefinitions.Any(point => string.Equals(point.Item1, segments[3], StringComparison.Ordinal)))
                        return null;
                    return CreateHandleFromProcess(service, identity, ResolveRunSnapshotReader(segments[3]));
                // Five segments name one metadata field. The field must exist in the model when
                // the point resolves, while its value is looked up in each snapshot at read time.
                case 5
                    when string.Equals(segments[3], "Metadata", StringComparison.Ordinal):
                    var metadataField = ProcessTagAddresses.FindMetadataField(model, segments[4]);
                    if (metadataField == null)
                        return null;
                    // Id and name are copied out so the reader delegate does not hold the field
                    // object. An entry matching the id wins over one matching only the name.
                    var metadataId = metadataField.Id;
                    var metadataName = metadataField.Name;
                    return CreateHandleFromProcess(
                        service,
                        identity,
                        snapshot => snapshot.Metadata.Find(metadataId, metadataName)?.Value);
                // Seven segments address
                // Model.Unit.LastRun.Evaluations.<evaluation>.<criterion>.<point>. The evaluation,
                // the criterion and the point name are all checked against the model before any
                // handle is created.
                case 7
                    when string.Equals(segments[3], "Evaluations", StringComparison.Ordinal):
                    var evaluation = ProcessTagAddresses.FindEvaluation(model, segments[4]);
                    if (evaluation == null)
                        return null;
                    var criterion = ProcessTagAddresses.FindCriterion(model, evaluation, segments[5]);
                    if (criterion == null ||
                        !CriterionPointDefinitions.Any(point => string.Equals(point.Item1, segments[6], StringComparison.Ordinal)))
                        return null;
                    // Only the criterion id and the point name are captured. At read time the
                    // snapshot entry is found by SourceCriterionId, and a run without that entry
                    // reads as null.
                    var criterionId = criterion.Id;
                    var criterionField = segments[6];
                    return CreateHandleFromProcess(
                        service,
                        identity,
                        snapshot => snapshot.Criteria.FirstOrDefault(found => found.SourceCriterionId == criterionId) is { } aggregate
                            ? ReadCriterionValue(aggregate, criterionField)
                            : null);
            }
            // Any other depth, or a folder name other than Metadata at five segments or
            // Evaluations at seven, names no point.
            return null;
        }
    }
}

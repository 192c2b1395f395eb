using Lab.Desktop.Domain.Features.Process.History;

namespace Reporting;

/// <summary>
/// <c>RunRecipeWrite</c> 의 <c>TargetKey</c> 를 결과 화면 표시 문자열로 변환한다.
/// 단일 채널일 때는 기록된 채널 스냅샷으로 <c>ChannelName</c> 을 해석한다.
/// </summary>
internal sealed class RecipeTargetResolver
{
    private readonly ReportComposer.ChannelAliasResolver _channelResolver;

    public RecipeTargetResolver(IEnumerable<DaqChannelSnapshot> recorded)
    {
        ArgumentNullException.ThrowIfNull(recorded);
        // Built once from the recorded snapshots so every write in the run resolves against the
        // same channel set.
        _channelResolver = new ReportComposer.ChannelAliasResolver(recorded);
    }

    /// <summary>
    /// <paramref name="write"/> 의 <c>TargetKey</c> 를 표시 문자열로 반환한다.
    /// TargetKey 가 비어 있으면 "—", Guid 가 아니거나 <c>ChannelName</c> 이 비어 있으면 원시값을,
    /// 그 외에는 <c>ChannelName</c> 을 해석한 결과를 반환한다.
    /// </summary>
    public string ResolveTarget(RunRecipeWrite write)
    {
        ArgumentNullException.ThrowIfNull(write);
        if (string.IsNullOrWhiteSpace(write.TargetKey)) return "—";
        // A key that does not parse as a Guid is shown exactly as recorded; the parsed Guid itself
        // is not used for lookup.
        if (!Guid.TryParse(write.TargetKey, out var guid)) return write.TargetKey;
        // A Guid key without a channel name has nothing to resolve, so the raw key is shown.
        if (string.IsNullOrWhiteSpace(write.ChannelName)) return write.TargetKey;
        return _channelResolver.Resolve(write.ChannelName);
    }
}

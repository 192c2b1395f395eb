using System.Linq;

namespace Lab.Desktop.Application.Presentation.Logic;

/// <summary>
/// Что строки были до открытой правки — опорная линия для того, чтобы не затереть печать
/// наблюдением. Строка, чья версия станции ушла и которую правят только здесь,
/// прибивается к линии сама; набранное — нигде.
/// </summary>
public sealed class LogicDraftBaseline
{
    /// Поле, в котором печатают, не может сменить содержимое между двумя клавишами. Окно в две
    /// секунды значит: наблюдение, пришедшее позже этого молчания, принято за ответ станции на то,
    /// что набирали, и дерево приходит к ней.
    public static readonly System.TimeSpan TypingWindow = System.TimeSpan.FromSeconds(2);

    /// То, что отправлено, но ещё не услышано станцией обратно. «Станция не вернула того, что
    /// мы хотели» — то же правило и тогда, когда запись ещё в полёте: иначе наблюдение, пришедшее
    /// до ответа, затирает только что набранное.
    readonly System.Collections.Generic.Dictionary<long, (string[] Before, string[] Sent)> _pending = [];

    string[]?       _station;
    long            _nextSend;
    System.DateTimeOffset?[] _editedAt = [];

    public bool Sending => _pending.Count > 0;

    /// Полная картина от станции. Всё, что было в полёте, забывается.
    public void Load(System.Collections.Generic.IReadOnlyList<string> station)
    {
        System.ArgumentNullException.ThrowIfNull(station);
        _station = station.ToArray();
        _editedAt = new System.DateTimeOffset?[station.Count];
        _pending.Clear();
    }

    /// Виджет смыт — опорной линии больше нет.
    public void Clear()
    {
        _station  = null;
        _editedAt = [];
        _pending.Clear();
    }

    /// Наблюдение пришло. Возвращает строки, к которым дереву надо подойти: станция сменила
    /// значение, а в черновике стоит ровно то, что было до правки, и набирали её не только что.
    public System.Collections.Generic.IReadOnlyList<int> Follow(
        System.Collections.Generic.IReadOnlyList<string> station,
        System.Collections.Generic.IReadOnlyList<string> draft,
        System.DateTimeOffset now)
    {
        System.ArgumentNullException.ThrowIfNull(station);
        System.ArgumentNullException.ThrowIfNull(draft);

        System.Collections.Generic.List<int>? reverted = null;
        string[]? baseline = _station;
        // No baseline, a changed row count or a write still in flight means rows cannot be
        // matched, so nothing is reverted.
        if (baseline is null || baseline.Length != station.Count || draft.Count != station.Count || Sending)
        {
            return System.Array.Empty<int>();
        }

        for (int i = 0; i < baseline.Length; i++)
        {
            // Rows the station left as before need no action.
            if (Same(station[i], baseline[i]))
            {
                continue;
            }

            // The user already typed something else here, so only the baseline moves and the draft
            // keeps the typing.
            if (!Same(draft[i], baseline[i]))
            {
                baseline[i] = station[i];
            }
            else if (_editedAt[i] is System.DateTimeOffset edited && now - edited < TypingWindow)
            {
                //   между двумя клавишами: линию не трогаем, иначе набранное затирается поверх себя
            }
            else
            {
                // Draft still equals the old baseline and no key was pressed within TypingWindow,
                // so the tree takes the station value.
                baseline[i] = station[i];
                (reverted ??= []).Add(i);
            }
        }

        // Always returns a list, never null; empty when nothing needs to follow.
        return reverted ?? new System.Collections.Generic.List<int>();
    }

    /// Правка ушла. Возвращает номер, под которым держат её запись.
    public long Send(System.Collections.Generic.IReadOnlyList<string> sent, System.DateTimeOffset now)
    {
        System.ArgumentNullException.ThrowIfNull(sent);

        // The number grows even when no baseline exists, so Landed and Refused can still be called
        // with it.
        long send = ++_nextSend;
        string[]? baseline = _station;
        if (baseline is null || baseline.Length != sent.Count)
        {
            return send;
        }

        // Copy taken before the baseline is overwritten, so Refused can restore these values.
        string[] before = (string[])baseline.Clone();
        string[] edited = (string[])sent.ToArray().Clone();
        for (int i = 0; i < baseline.Length; i++)
        {
            if (!Same(edited[i], baseline[i]))
            {
                // Only rows that actually changed get a timestamp, which opens the typing window
                // in Follow for them.
                _editedAt[i] = now;
            }

            // Baseline becomes what was sent, so a later observation of the same value is not
            // treated as a change.
            baseline[i] = edited[i];
        }

        _pending[send] = (before, edited);
        return send;
    }

    /// Станция подтвердила запись.
    public void Landed(long send) => _pending.Remove(send);

    /// Запись отвергли: строки, которые с тех пор не менялись, возвращают прежнее.
    public void Refused(long send)
    {
        // Unknown or already settled numbers and a cleared baseline do nothing.
        if (!_pending.Remove(send, out var request) || _station is not { } baseline)
        {
            return;
        }

        for (int i = 0; i < baseline.Length; i++)
        {
            // Only rows this write changed and that still hold its value are rolled back; newer
            // edits stay.
            if (!Same(request.Sent[i], request.Before[i]) && Same(baseline[i], request.Sent[i]))
            {
                baseline[i] = request.Before[i];
            }
        }
    }

    /// <summary>
    /// Ordinal, so case or culture differences count as a change.
    /// </summary>
    static bool Same(string left, string right) =>
        string.Equals(left, right, System.StringComparison.Ordinal);
}

using Lab.Desktop.Domain.Features.Process.Definitions;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>A consequência das escolhas de execução, lida a partir das definições. Cada função
/// recebe uma definição e devolve a frase encenando o efeito.</summary>
public static class ProcedureRunPresentation
{
    /// <summary>A consequência da janela de comparação. Instantânea encena a leitura única; de
    /// tempo encena a duração, e a multiplica quando o procedimento repete ciclos; controlada por
    /// parâmetro encena o controle.</summary>
    public static string WindowResult(Procedure procedure, Microsoft.Extensions.Localization.IStringLocalizer text, Domain.Features.Settings.Abstractions.ILocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(procedure);
        ArgumentNullException.ThrowIfNull(text);

        // Guard order matters: a time-series procedure with no positive duration asks for one
        // before any cycle text, and the cycle branch only fires above one cycle, so a single
        // cycle reads as one window.
        return procedure.Mode switch
        {
            Domain.Features.Process.Primitives.ProcessMode.Temporal when procedure.DurationMs <= 0 =>
                text["Procedure_WindowSetDuration"],
            Domain.Features.Process.Primitives.ProcessMode.Temporal when procedure.EffectiveCycleCount > 1 =>
                text["Procedure_WindowCycles", procedure.EffectiveCycleCount, DurationText(procedure.DurationMs, text, localization), DurationText((long)procedure.DurationMs * procedure.EffectiveCycleCount, text, localization)],
            Domain.Features.Process.Primitives.ProcessMode.Temporal =>
                text["Procedure_WindowOnce", DurationText(procedure.DurationMs, text, localization)],
            Domain.Features.Process.Primitives.ProcessMode.Controlled =>
                text["Procedure_WindowControlled"],
            _ => text["Procedure_WindowInstant"],
        };
    }

    /// <summary>O resultado da receita: quantos segmentos ou patamares ela traz e quantos pontos de
    /// finalização. Sem receita, a frase diz que não há.</summary>
    public static string RecipeResult(Recipe recipe, Microsoft.Extensions.Localization.IStringLocalizer text, Domain.Features.Settings.Abstractions.ILocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(text);

        if (recipe is null)
        {
            return text["Procedure_RecipeNone"];
        }

        // Finalization setpoints are counted in both recipe kinds and feed the "closing" part of
        // every key below.
        var closing = recipe.FinalizationSetpoints.Count;
        if (recipe.Kind == Domain.Features.Process.Primitives.RecipeKind.Temporal)
        {
            var profileSegments = recipe.OrderedSegments.Count;
            // The profile total adds up every segment's duration; for example, segments of 60000
            // and 30000 ms read as 1 min 30 s.
            var profileTotal = DurationText(recipe.OrderedSegments.Sum(segment => segment.DurationMs), text, localization);
            // Tuple patterns pick singular or plural wording for segments and closings; a count of
            // zero segments falls into the "many" forms.
            var profileKey = (profileSegments, closing) switch
            {
                (1, 0) => "Procedure_RecipeProfileOne",
                (1, 1) => "Procedure_RecipeProfileOneClosingOne",
                (1, _) => "Procedure_RecipeProfileOneClosingMany",
                (_, 0) => "Procedure_RecipeProfileMany",
                (_, 1) => "Procedure_RecipeProfileManyClosingOne",
                _ => "Procedure_RecipeProfileManyClosingMany",
            };
            return text[profileKey, profileSegments, profileTotal, closing];
        }

        var setpoints = recipe.OrderedSetpoints.Count;
        // Same singular/plural choice as for profiles, but over setpoints, and with no total
        // duration.
        var key = (setpoints, closing) switch
        {
            (1, 0) => "Procedure_RecipeSetOne",
            (1, 1) => "Procedure_RecipeSetOneClosingOne",
            (1, _) => "Procedure_RecipeSetOneClosingMany",
            (_, 0) => "Procedure_RecipeSetMany",
            (_, 1) => "Procedure_RecipeSetManyClosingOne",
            _ => "Procedure_RecipeSetManyClosingMany",
        };
        return text[key, setpoints, closing];
    }

    /// <summary>O resultado da fiação de datalog: quantos caminhos entram e, na janela de tempo, o
    /// número de amostras — o intervalo dividindo o tempo total. Sem datalog, nada é encenado.</summary>
    public static string DatalogResult(Procedure procedure, Datalog datalog, Microsoft.Extensions.Localization.IStringLocalizer text, Domain.Features.Settings.Abstractions.ILocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(procedure);
        ArgumentNullException.ThrowIfNull(text);

        if (datalog is null)
        {
            return text["Procedure_DatalogNone"];
        }

        var channels = datalog.OrderedChannels.Count;
        var interval = DurationText(datalog.IntervalMs, text, localization);
        // A sample count is only meaningful for a time-series window of known length; every other
        // mode reports channels and interval only.
        if (procedure.Mode != Domain.Features.Process.Primitives.ProcessMode.Temporal || procedure.DurationMs <= 0)
        {
            return text[channels == 1 ? "Procedure_DatalogOne" : "Procedure_DatalogMany", channels, interval];
        }

        // Samples are the total run time over all cycles divided by the interval; for example,
        // 60000 ms × 2 cycles at a 500 ms interval gives 240. The division is done in double, so a
        // zero interval yields infinity rather than throwing.
        var samples = (long)procedure.DurationMs * procedure.EffectiveCycleCount / datalog.Interval.TotalMilliseconds;
        return text[
            channels == 1 ? "Procedure_DatalogOneWithSamples" : "Procedure_DatalogManyWithSamples",
            channels,
            interval,
            Dashboard.Canvas.Components.ScalarReadout.Number(samples, decimals: 0, localization)];
    }

    /// <summary>O resultado da aplicação de um conjunto de aliases: quantas associações ele traz.</summary>
    public static string AliasSetResult(AliasSet aliasSet, Microsoft.Extensions.Localization.IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        if (aliasSet is not { } set)
        {
            return text["Procedure_AliasNone"];
        }

        var associations = set.Entries.Count;
        return text[associations == 1 ? "Procedure_AliasOne" : "Procedure_AliasMany", associations];
    }

    /// <summary>O resultado de uma avaliação: quantos critérios ela traz e, quando o procedimento
    /// aborta na rejeição, a partir de qual severidade. Sem severidade, o texto diz que a rejeição
    /// nunca aborta.</summary>
    public static string EvaluationResult(Procedure procedure, EvaluationDefinition evaluation, Microsoft.Extensions.Localization.IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(procedure);
        ArgumentNullException.ThrowIfNull(text);

        if (evaluation is not { } definition)
        {
            return text["Procedure_EvaluationNone"];
        }

        var criteria = definition.OrderedCriteria.Count;
        // A null abort severity means rejection never aborts the run; otherwise the severity's
        // display name is placed in the sentence.
        return procedure.AbortOnNokSeverity is not { } severity
            ? text[criteria == 1 ? "Procedure_EvaluationOneNeverAborts" : "Procedure_EvaluationManyNeverAborts", criteria]
            : text[criteria == 1 ? "Procedure_EvaluationOneAborts" : "Procedure_EvaluationManyAborts", criteria, ProcessOptionNames.For(severity, text)];
    }

    /// <summary>O resultado da ação de relatório: se ela roda no início ou ao fim da execução e se a
    /// cópia imprime sozinha. Sem modelo, a frase diz se falta a referência ou o modelo.</summary>
    public static string ReportResult(ProcessActionCommand command, ReportTemplate template, Microsoft.Extensions.Localization.IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(text);

        if (template is null)
        {
            // A set template reference with no template resolved reads as "missing", which is
            // distinct from no reference at all.
            return command.ReportTemplateId is null ? text["Procedure_ReportNone"] : text["Procedure_ReportMissing"];
        }

        // Every trigger other than Start reads as "at finish".
        return text[(command.Trigger, command.AutoPrint) switch
        {
            (Domain.Features.Process.Primitives.ProcessActionTrigger.Start, false) => "Procedure_ReportAtStart",
            (Domain.Features.Process.Primitives.ProcessActionTrigger.Start, true) => "Procedure_ReportAtStartPrinted",
            (_, false) => "Procedure_ReportAtFinish",
            _ => "Procedure_ReportAtFinishPrinted",
        }];
    }

    /// <summary>Legenda da impressão do relatório.</summary>
    public static string ReportPrintLegend(Microsoft.Extensions.Localization.IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text["Procedure_ReportPrintLegend"];
    }

    /// <summary>Consequência da impressão: a cópia vai para a fila ou fica só na pasta.</summary>
    public static string ReportPrintConsequence(ProcessActionCommand command, Microsoft.Extensions.Localization.IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(text);
        return text[command.AutoPrint ? "Procedure_ReportPrintQueued" : "Procedure_ReportPrintFolderOnly"];
    }

    /// <summary>Legenda da cópia do relatório.</summary>
    public static string ReportCopyLegend(Microsoft.Extensions.Localization.IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text["Procedure_ReportCopyLegend"];
    }

    /// <summary>Consequência da cópia auto-contida preservada ou referenciada.</summary>
    public static string ReportCopyConsequence(ProcessActionCommand command, Microsoft.Extensions.Localization.IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(text);
        return text[command.FreezeInRun ? "Procedure_ReportCopyFrozen" : "Procedure_ReportCopyReference"];
    }

    /// <summary>Legenda da saída produtiva.</summary>
    public static string ProductiveOutputLegend(Microsoft.Extensions.Localization.IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text["Procedure_OutputLegend"];
    }

    /// <summary>Consequência da produção declarada: por execução, por ciclo ou em quantidade fixa,
    /// na unidade declarada. Sem produtividade, a frase diz que não há saída.</summary>
    public static string ProductiveOutputConsequence(Procedure procedure, Microsoft.Extensions.Localization.IStringLocalizer text, Domain.Features.Settings.Abstractions.ILocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(procedure);
        ArgumentNullException.ThrowIfNull(text);

        // When productivity is disabled, the mode is ignored entirely; an unknown mode also falls
        // back to "no output".
        if (!procedure.ProductivityEnabled)
        {
            return text["Procedure_OutputNone"];
        }

        // A null unit becomes empty so that the format arguments stay non-null.
        var unit = procedure.ProductiveOutputUnit ?? string.Empty;
        return procedure.ProductiveOutputMode switch
        {
            Domain.Features.Process.Primitives.ProductiveOutputMode.PerCompletedRun => text["Procedure_OutputPerRunConsequence", unit],
            Domain.Features.Process.Primitives.ProductiveOutputMode.PerCompletedCycle => text["Procedure_OutputPerCycleConsequence", unit],
            Domain.Features.Process.Primitives.ProductiveOutputMode.FixedQuantityPerCompletion => text["Procedure_OutputFixedConsequence", Quantity(procedure.ProductiveOutputQuantity, localization), unit],
            _ => text["Procedure_OutputNone"],
        };
    }

    /// <summary>Resumo da saída produtiva do procedimento, na mesma unidade da consequência.</summary>
    public static string ProductiveOutputSummary(Procedure procedure, Microsoft.Extensions.Localization.IStringLocalizer text, Domain.Features.Settings.Abstractions.ILocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(procedure);
        ArgumentNullException.ThrowIfNull(text);

        // Unlike the consequence, this does not check ProductivityEnabled; only the mode decides.
        var unit = procedure.ProductiveOutputUnit ?? string.Empty;
        return procedure.ProductiveOutputMode switch
        {
            Domain.Features.Process.Primitives.ProductiveOutputMode.PerCompletedRun => text["Procedure_OutputPerRunSummary", unit],
            Domain.Features.Process.Primitives.ProductiveOutputMode.PerCompletedCycle => text["Procedure_OutputPerCycleSummary", unit],
            Domain.Features.Process.Primitives.ProductiveOutputMode.FixedQuantityPerCompletion => text["Procedure_OutputFixedSummary", Quantity(procedure.ProductiveOutputQuantity, localization), unit],
            _ => text["Procedure_OutputNoneSummary"],
        };
    }

    /// <summary>Duração por faixa: menos de um segundo em milissegundos, menos de um minuto em
    /// segundos, menos de uma hora entre minutos e segundos, e o resto entre horas e minutos —
    /// assim uma receita de dois dias não aparece como quantidade absurda de segundos.</summary>
    public static string DurationText(long milliseconds, Microsoft.Extensions.Localization.IStringLocalizer text, Domain.Features.Settings.Abstractions.ILocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Zero and negative durations share the "none" text.
        if (milliseconds <= 0)
        {
            return text["Duration_None"];
        }

        var span = TimeSpan.FromMilliseconds(milliseconds);
        // Ranges: under 1 s shows raw milliseconds, under 1 min shows seconds with up to 3 places,
        // under 1 h shows minutes and seconds, and otherwise whole hours and minutes. For example,
        // 90061000 ms reads as 25 h 1 min, and the leftover seconds are dropped.
        return span.TotalSeconds < 1
            ? text["Duration_Milliseconds", milliseconds]
            : span.TotalMinutes < 1
                ? text["Duration_Seconds", Written(span.TotalSeconds, 3, localization)]
                : span.TotalHours < 1
                    ? text["Duration_MinutesSeconds", span.Minutes, span.Seconds]
                    : text["Duration_HoursMinutes", (int)span.TotalHours, span.Minutes];
    }

    // Quantidade com até seis casas, para uma fração pequena não sumir.
    private static string Quantity(double amount, Domain.Features.Settings.Abstractions.ILocalizationService localization)
    {
        return Written(amount, 6, localization);
    }

    // Escreve o valor com as casas que ReadoutPlaces escolhe, no máximo as indicadas.
    private static string Written(double value, int most, Domain.Features.Settings.Abstractions.ILocalizationService localization)
    {
        return Dashboard.Canvas.Components.ScalarReadout.Number(
            value,
            decimals: Shell.ReadoutPlaces.Of(value, most),
            localization);
    }
}

using System.Collections.Generic;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>The declared configuration of a selector tile. Keys a stored document lacks keep their defaults.</summary>
public sealed record SelectorProperties
{
    /// <summary>The point the tile watches, in the form <see cref="Lab.Desktop.Domain.Features.Logic.Primitives.LogicAddress"/>
    /// parses.</summary>
    public string Address { get; init; } = string.Empty;

    /// <summary>How the choice is drawn.</summary>
    public SelectorPresentation Presentation { get; init; }

    /// <summary>The choices, each with the value it writes and the text it shows.</summary>
    public IReadOnlyList<SelectorOption> Options { get; init; } = System.Array.Empty<SelectorOption>();

    /// <summary>How it takes a dashboard tile's size.</summary>
    public DisplaySizeMode SizeMode { get; init; }

    /// <summary>The font size used where <see cref="SizeMode"/> reads one.</summary>
    public int FontSizePoints { get; init; } = 12;
}

/// <summary>The declared configuration of a slider: the point it writes, the travel it offers, and how the travel is
/// divided into stops.</summary>
public sealed record SliderProperties
{
    /// <summary>The point the slider writes.</summary>
    public string Address { get; init; } = string.Empty;

    /// <summary>Where the travel ends on the low side.</summary>
    public double Minimum { get; init; }

    /// <summary>Where the travel ends on the high side.</summary>
    public double Maximum { get; init; } = 100;

    /// <summary>The travel between stops.</summary>
    public double Step { get; init; } = 1;

    /// <summary>How many decimal places values are shown to; null sets none.</summary>
    public int? Decimals { get; init; }

    /// <summary>How it takes a dashboard tile's size.</summary>
    public DisplaySizeMode SizeMode { get; init; }

    /// <summary>The font size used where <see cref="SizeMode"/> reads one.</summary>
    public int FontSizePoints { get; init; } = 12;
}

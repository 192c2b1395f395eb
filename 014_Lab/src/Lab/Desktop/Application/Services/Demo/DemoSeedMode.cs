namespace Lab.Desktop.Application.Services.Demo;

/// <summary>What the demo seeder puts in a station: the published sample content, or a blank station.</summary>
public enum DemoSeedMode
{
    Blank = 0,
    Published = 1,
}

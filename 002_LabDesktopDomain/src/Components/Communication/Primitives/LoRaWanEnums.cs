namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>The LoRaWAN regional frequency plan a device works in.</summary>
public enum LoRaWanRegion
{
    /// <summary>
    /// Eu868 is the default plan.
    /// </summary>
    Eu868,
    Us915,
    Au915,
    As923,
    Cn470Rp1,
    Cn470Rp2
}

/// <summary>What a LoRaWAN device is: a sensor, or a concentrator that carries others.</summary>
public enum LoRaWanRole
{
    /// <summary>
    /// Sensor is the default role.
    /// </summary>
    Sensor,
    Concentrator
}

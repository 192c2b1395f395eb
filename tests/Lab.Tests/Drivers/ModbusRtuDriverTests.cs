/*
 * Checks that the Modbus RTU driver throws, rather than carrying on, when its serial port cannot
 * be used or its endpoint names no serial settings.
 */
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.ProtocolDrivers;

namespace Lab.Tests.Drivers;

public class ModbusRtuDriverTests
{
    [Fact]
    public async Task AMissingSerialPortAndABadAddressAreRefused()
    {
        var driver = new ModbusRtuProtocolDriver();
        var endpoint = ModbusRtuEndpoint.Create(Guid.NewGuid(), "COM250", 9600, SerialLineFormat.Default, 500, 1, 0).ToString();
        var td = driver.BrowseAndGenerateTD("Meter", endpoint)!;

        // Either the connect or the first read may raise, so both sit in one lambda. The test
        // relies on COM250 not being present.
        await Assert.ThrowsAnyAsync<Exception>(async () =>
        {
            var asset = await driver.CreateAndConnectAssetAsync(td, null!, CancellationToken.None);
            await asset.ReadAsync(driver.CreateTag(td, "{\"href\":\"0?quantity=1\",\"type\":\"Short\",\"modbus:entity\":\"HoldingRegister\"}", "Meter", 1, "P", "ns=2;s=x", string.Empty), CancellationToken.None);
        });
        // An endpoint string that carries no serial settings is refused when connecting.
        await Assert.ThrowsAnyAsync<Exception>(() => driver.CreateAndConnectAssetAsync(driver.BrowseAndGenerateTD("Meter", "modbus+rtu://nowhere")!, null!, CancellationToken.None));
    }
}

/*
 * Checks that the name handler keeps one entry per serial in the order devices were first added,
 * gives -1 for an unknown device, and applies renames while keeping each serial.
 */
using System.Linq;
using CalreLor.Device.Core.Models;
using CalreLor.LuxLogic.Device;
using Xunit;

public class MultiDeviceNameHandlerTests
{
    [Fact]
    public void NamesEachDeviceByItsSerialShowsThemInAttachOrderAndRenames()
    {
        var handler = new MultiDeviceNameHandler();
        handler.AddConnectedDevice(new DeviceRef("B-2"));
        handler.AddConnectedDevice(new DeviceRef("A-1"));
        // Adding B-2 a second time leaves two entries, and B-2 stays first.
        handler.AddConnectedDevice(new DeviceRef("B-2"));

        Assert.Equal(new[] { "B-2", "A-1" }, handler.CurrentConnectedDevices.Select(d => d.DisplayName));
        Assert.Equal(0, handler.GetActiveDeviceIndex(new DeviceRef("B-2")));
        Assert.Equal(1, handler.GetActiveDeviceIndex(new DeviceRef("A-1")));
        Assert.Equal(-1, handler.GetActiveDeviceIndex(new DeviceRef("C-3")));

        handler.ChangeDeviceName(new DeviceRef("A-1"), "Left scope");
        // An empty name leaves B-2 showing its serial, as the next assert expects.
        handler.ChangeDeviceName(new DeviceRef("B-2"), string.Empty);

        Assert.Equal(new[] { "B-2", "Left scope" }, handler.CurrentConnectedDevices.Select(d => d.DisplayName));
        Assert.Equal("A-1", handler.CurrentConnectedDevices.ElementAt(1).SerialNumber);
    }
}

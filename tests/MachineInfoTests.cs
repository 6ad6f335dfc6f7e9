/*
 * Checks MachineInfo's string cleanup and the machine fields of the demo specs. Useful trims
 * values and rejects blank or placeholder ones, CleanMaker shortens maker names under any current
 * culture, and DemoData's machine gives its display name.
 */
using System.Globalization;
using LanmeLio.Kit;
using LanmeLio.SysInfo;
using Xunit;

public class MachineInfoTests
{
    [Fact]
    public void UsefulDropsPlaceholdersAndCleanMakerShortensVendors()
    {
        Assert.Equal("Latitude 5420", MachineInfo.Useful("  Latitude 5420 "));
        Assert.Null(MachineInfo.Useful("To be filled by O.E.M."));
        Assert.Null(MachineInfo.Useful(" "));
        Assert.Null(MachineInfo.Useful(null));

        Assert.Equal("Dell", MachineInfo.CleanMaker("Dell Inc."));
        Assert.Equal("ASUS", MachineInfo.CleanMaker("ASUSTeK COMPUTER INC."));
        Assert.Equal("Lenovo", MachineInfo.CleanMaker("LENOVO"));
        Assert.Equal("Contoso", MachineInfo.CleanMaker("Contoso Ltd."));

        // Under a Turkish culture a capital I doesn't lower to i; the names match all the same.
        var culture = CultureInfo.CurrentCulture;
        // The culture is restored in finally, so later tests don't run under tr-TR.
        CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
        try { Assert.Equal("MSI", MachineInfo.CleanMaker("MICRO-STAR INTERNATIONAL CO., LTD")); }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void DemoMachineFieldsGiveItsDisplayName()
    {
        // DisplayName joins the shortened maker to FriendlyModel.
        var m = DemoData.Specs().Machine;
        Assert.Equal("Dell Latitude 5420", m.DisplayName);
        Assert.Equal("Latitude 5420", m.FriendlyModel);
        Assert.False(m.IsVirtualMachine);
    }
}

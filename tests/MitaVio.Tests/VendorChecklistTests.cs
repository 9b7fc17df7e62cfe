namespace MitaVio.Tests;

public class VendorChecklistTests
{
    [Fact]
    public void SnapshotDecodesIntoAFinishedChecklistAndRefusesAnythingElse()
    {
        var checklist = VendorSnapshot.Decode("NNYNNNNNNN;OK");
        Assert.Empty(checklist.MissingAnswers());
        Assert.Equal("0003", checklist.Finish(_ => false).Sloc);
        foreach (var bad in new[] { "", "NNYNNNNNNN", "NNYNNNNNNX;OK", "NNYNNNNNN;OK", "NNYNNNNNNN;MAYBE" })
            Assert.Equal("Unrecognized vendor checklist snapshot.", Assert.Throws<InvalidOperationException>(() => VendorSnapshot.Decode(bad)).Message);
    }
}

/*
 * Checks how LayoutData steps through a plate layout. Each move makes the plate with the next
 * PlateNumber current and rebuilds CurrentArea from that plate's wells. Once the last plate is
 * current, a further move reports NoPlateToMove and leaves the current plate where it is.
 */
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.ExecutionEngine;
using Xunit;

public class LayoutDataTests
{
    [Fact]
    public void Plates_are_walked_in_plate_number_order_with_all_their_wells()
    {
        var second = new Plate { PlateNumber = 1, Wells = { new Well { WellLocationX = 2, WellLocationY = 3 } } };
        var first = new Plate { PlateNumber = 0, Wells = { new Well(), new Well { WellLocationX = 1 } } };
        // The plates are added in reverse, so the order seen below comes from sorting by
        // PlateNumber.
        var layout = new LayoutData(new PlateLayout { Plates = { second, first } });

        Assert.Equal(LayoutData.PlateMoveResult.FirstPlate, layout.MoveNextPlateIdToCurrentPlateId());
        Assert.Equal(first.Id, layout.CurrentPlateId);
        // A default Well sits at (0, 0).
        Assert.Equal(new[] { (0, 0), (1, 0) }, layout.CurrentArea.Select(p => (p.X, p.Y)));

        // The area is cut down before the move to show that the next plate's area is rebuilt from
        // all of its wells and not carried over.
        layout.CurrentArea = layout.CurrentArea.Take(1).ToList();
        Assert.Equal(LayoutData.PlateMoveResult.NextPlate, layout.MoveNextPlateIdToCurrentPlateId());
        Assert.Equal(second.Id, layout.CurrentPlateId);
        Assert.Equal(new[] { (2, 3) }, layout.CurrentArea.Select(p => (p.X, p.Y)));

        Assert.Equal(LayoutData.PlateMoveResult.NoPlateToMove, layout.MoveNextPlateIdToCurrentPlateId());
        Assert.Equal(second.Id, layout.CurrentPlateId);
    }
}

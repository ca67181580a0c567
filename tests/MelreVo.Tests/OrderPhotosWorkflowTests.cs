/*
 * Checks that each BeginLoad hands out a token and that results carrying an overtaken token are
 * ignored. An empty lookup is remembered along with its status text, and Reset clears the order,
 * the status and every token.
 */
using MelreVo;
using Xunit;

namespace MelreVo.Tests;

public class OrderPhotosWorkflowTests
{
    [Fact]
    public void OrderPhotoResultsOfAnOvertakenLoadAreIgnoredAndAnEmptyLookupIsRemembered()
    {
        var photos = new OrderPhotosWorkflow();
        long first = photos.BeginLoad(7);
        long second = photos.BeginLoad(8);

        // The first token went stale when the load for order 8 began, so its failure leaves
        // Loading and StatusText as they were.
        photos.Fail(first);
        Assert.True(photos.Loading);
        Assert.Equal("", photos.StatusText);

        photos.Complete(second, emptyResult: true);
        Assert.Equal(8, photos.OrderId);
        Assert.True(photos.LookupReturnedEmpty);
        Assert.False(photos.Loading);
        Assert.Equal("No photos were taken for this order.", photos.StatusText);

        photos.Reset();
        Assert.False(photos.IsCurrent(second));
        Assert.Equal(0, photos.OrderId);
        Assert.Equal("", photos.StatusText);
    }
}

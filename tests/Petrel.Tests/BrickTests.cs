using System.Reflection;
using Petrel;
using Xunit;

namespace Petrel.Tests;

public interface IRanked { }
public interface ICounted { }

[Brick(Rank = 3)] public class RankThree : IRanked { }
[Brick(Rank = 1)] public class RankOne : IRanked { }
[Brick(Rank = 2, Moniker = "other")] public class RankTwoOther : IRanked { }
[Brick(Singleton = false)] public class Fresh : ICounted { }
[Brick] public class Shared : ICounted, IDisposable { public void Dispose() { } }

// One class, so the tests that reset Brick's once-per-process index never run side by side.
public class BrickTests
{
    // The index is built once per process: forget it (and the assemblies seen) so that each test
    // builds it anew under its own DisableBrickMechanism.
    static void Rebuild(bool disabled)
    {
        var flags = BindingFlags.NonPublic | BindingFlags.Static;
        typeof(Brick).GetField("_index", flags)!.SetValue(null, null);
        typeof(Brick).GetField("_singletonMap", flags)!.SetValue(null, null);
        var processed = typeof(Brick).GetField("_processed", flags)!.GetValue(null)!;
        processed.GetType().GetMethod("Clear")!.Invoke(processed, null);
        Brick.DisableBrickMechanism = disabled;
    }

    [Fact]
    public void GetAll_OrdersByRank_AndFiltersByMoniker()
    {
        Rebuild(false);
        Assert.Equal(new[] { typeof(RankOne), typeof(RankTwoOther), typeof(RankThree) },
                     Brick.GetAll<IRanked>().Select(b => b!.GetType()));
        Assert.Equal(new[] { typeof(RankTwoOther) }, Brick.GetAll<IRanked>("other").Select(b => b!.GetType()));
        Assert.Equal(new[] { typeof(RankOne), typeof(RankThree) }, Brick.GetAll<IRanked>("").Select(b => b!.GetType()));
    }

    [Fact]
    public void GetAll_SharesSingletons_AndCreatesOthersEachCall()
    {
        Rebuild(false);
        var first = Brick.GetAll<ICounted>().ToList();
        var second = Brick.GetAll<ICounted>().ToList();
        Assert.Same(first.OfType<Shared>().Single(), second.OfType<Shared>().Single());
        Assert.NotSame(first.OfType<Fresh>().Single(), second.OfType<Fresh>().Single());
    }

    [Fact]
    public void GetAll_DoesNotIndexSystemInterfaces()
    {
        Rebuild(false);
        Assert.Empty(Brick.GetAll<IDisposable>());
    }

    [Fact]
    public void GetAll_FindsNothing_WhileDisabled()
    {
        Rebuild(true);
        Assert.Empty(Brick.GetAll<IRanked>());
        Brick.DisableBrickMechanism = false;
        Assert.Empty(Brick.GetAll<IRanked>()); // the empty index is kept for the process
    }
}

using RightAngle;
using Xunit;

namespace RightAngle.Tests;

public class BendMaterialTests
{
    [Fact]
    public void ShippedMaterials_LoadThroughBendMaterial()
    {
        TestEnv.CopyRes("Core/material.curl", RA.DataFile("material.curl"));
        BendMaterial.Reload();
        Assert.Contains(BendMaterial.All, m => m.Name == "Steel");
    }
}

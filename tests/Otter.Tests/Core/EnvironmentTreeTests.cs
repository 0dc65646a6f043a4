using Privobex.Otter.Data;
using Privobex.Otter.Environments;
using Xunit;

namespace Otter.Tests.Core;

public class EnvironmentTreeTests
{
    [Fact]
    public void ChildrenHangUnderTheirParentOneLevelDeeper()
    {
        var tree = new EnvironmentTree([
            new Tables.Environments_Extended { Environment_Id = 1, Environment_Name = "Production" },
            new Tables.Environments_Extended { Environment_Id = 2, Environment_Name = "Web", Parent_Environment_Id = 1 },
            new Tables.Environments_Extended { Environment_Id = 3, Environment_Name = "Testing" }
        ]);

        // The root carries no environment. Web sits one level below the top-level Production and
        // has depth 2.
        Assert.Null(tree.Root.Environment);
        Assert.Equal(["Production", "Testing"], tree.Root.Children.Select(c => c.Environment.Environment_Name));

        var web = tree.TryGetNode(2);
        Assert.Equal(2, web.Depth);
        Assert.Same(web, tree.TryGetNode(1).Children.Single());
        // An unknown id gives null rather than throwing.
        Assert.Null(tree.TryGetNode(4));
    }
}

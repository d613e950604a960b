/*
 * Declares the grid-row contract with its group-header flag, the browser's sort choices, and
 * workflow groups numbered in steps of ten from 10 to 100.
 */
namespace NorbeZa.AdvanceSteel;

public interface IModelBrowserGridItem
{
    bool IsGroupHeader { get; }
}

public enum ModelBrowserSort
{
    Workflow,
    SinglePart,
    Assembly,
    Section,
    Role,
    Quantity
}

public enum ModelBrowserWorkflowGroup
{
    PrimaryBeams = 10,
    Columns = 20,
    Secondaries = 30,
    BasePlates = 40,
    TopCaps = 50,
    Balustrades = 60,
    Stairs = 70,
    Fixings = 80,
    Other = 90,
    Existing = 100
}

// Stand-in for the maker's TEModelDataProvider (IDEA.TestExecutive.Core.Models): holds the loaded model.
using IDEA.CommonModels.Interfaces;
using IDEA.TestExecutive.DB;

namespace IDEA.TestExecutive.Core.Models;

public class TEModelDataProvider : ITEModelDataProvider
{
    public Script? Model { get; set; }
}

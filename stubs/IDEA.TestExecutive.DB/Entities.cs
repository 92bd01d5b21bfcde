// Stand-in for the maker's IDEA.TestExecutive.DB entities: users, test scripts and their steps.
using System.ComponentModel.DataAnnotations.Schema;
using IDEA.CommonModels;
using IDEA.CommonModels.Interfaces;

namespace IDEA.TestExecutive.DB;

public class Script
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public bool IsDeleted { get; set; }
    public List<Step> Steps { get; set; } = new();
}

public class Step
{
    public int Id { get; set; }
    public int ScriptId { get; set; }
    public int Order { get; set; }
    public string Name { get; set; } = "";
    public string Method { get; set; } = "";
    [NotMapped] public bool HasBreakpoint { get; set; }
    [NotMapped] public bool IsHit { get; set; }
}

public class TEUser : IUser
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Password { get; set; } = "";
    public WorkerUserLevel AccessLevel { get; set; }
}

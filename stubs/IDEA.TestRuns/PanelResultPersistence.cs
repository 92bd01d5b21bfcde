// Stand-in for the maker's test-run schema: the migration that creates test_run and step_result.
using IDEA.TestRuns.DB;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using MySql.EntityFrameworkCore.Metadata;

namespace IDEA.TestRuns.Migrations;

[DbContext(typeof(TestRunDbContext))]
[Migration("20261120225856_PanelResultPersistence")]
public class PanelResultPersistence : Migration
{
    private const string Identity = "MySQL:ValueGenerationStrategy";

    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable("test_run", table => new
        {
            Id = table.Column<int>(type: "int", nullable: false).Annotation(Identity, MySQLValueGenerationStrategy.IdentityColumn),
            Execution_id = table.Column<Guid>(type: "char(36)", nullable: false),
            Unit_index = table.Column<int>(type: "int", nullable: false),
            Nest = table.Column<int>(type: "int", nullable: false),
            Serial = table.Column<string>(type: "varchar(255)", nullable: false),
            Script_id = table.Column<int>(type: "int", nullable: false),
            Script_name = table.Column<string>(type: "varchar(255)", nullable: false),
            Tester_name = table.Column<string>(type: "varchar(255)", nullable: false),
            Tester_serial = table.Column<string>(type: "varchar(255)", nullable: false),
            Production_line = table.Column<string>(type: "varchar(255)", nullable: false),
            Passed = table.Column<bool>(type: "tinyint(1)", nullable: false),
            Test_start = table.Column<DateTime>(type: "datetime(6)", nullable: false),
            Test_end = table.Column<DateTime>(type: "datetime(6)", nullable: false)
        }, constraints: table => table.PrimaryKey("PK_test_run", x => x.Id));

        migrationBuilder.CreateTable("step_result", table => new
        {
            Id = table.Column<int>(type: "int", nullable: false).Annotation(Identity, MySQLValueGenerationStrategy.IdentityColumn),
            Test_run_id = table.Column<int>(type: "int", nullable: false),
            Step_order = table.Column<int>(type: "int", nullable: false),
            Step_name = table.Column<string>(type: "varchar(255)", nullable: false),
            Passed = table.Column<bool>(type: "tinyint(1)", nullable: false),
            Value = table.Column<string>(type: "text", nullable: true),
            Message = table.Column<string>(type: "text", nullable: true)
        }, constraints: table =>
        {
            table.PrimaryKey("PK_step_result", x => x.Id);
            table.ForeignKey("FK_step_result_test_run_Test_run_id", x => x.Test_run_id, "test_run", "Id",
                onDelete: ReferentialAction.Cascade);
        });

        migrationBuilder.CreateIndex("IX_test_run_Execution_id_Unit_index", "test_run",
            new[] { "Execution_id", "Unit_index" }, unique: true);
        migrationBuilder.CreateIndex("IX_test_run_Test_start", "test_run", "Test_start");
        migrationBuilder.CreateIndex("IX_step_result_Test_run_id", "step_result", "Test_run_id");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable("step_result");
        migrationBuilder.DropTable("test_run");
    }
}

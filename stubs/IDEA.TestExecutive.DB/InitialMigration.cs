// Stand-in for the maker's TEDatabaseService schema: the migration that creates users, scripts and steps.
using IDEA.TestExecutive.DB.Services;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using MySql.EntityFrameworkCore.Metadata;

namespace IDEA.TestExecutive.DB.Migrations;

[DbContext(typeof(TEDatabaseService))]
[Migration("20261101000000_Initial")]
public class Initial : Migration
{
    private const string Identity = "MySQL:ValueGenerationStrategy";

    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable("users", table => new
        {
            Id = table.Column<int>(type: "int", nullable: false).Annotation(Identity, MySQLValueGenerationStrategy.IdentityColumn),
            Name = table.Column<string>(type: "varchar(255)", nullable: false),
            Password = table.Column<string>(type: "varchar(255)", nullable: false),
            AccessLevel = table.Column<int>(type: "int", nullable: false)
        }, constraints: table => table.PrimaryKey("PK_users", x => x.Id));

        migrationBuilder.CreateTable("scripts", table => new
        {
            Id = table.Column<int>(type: "int", nullable: false).Annotation(Identity, MySQLValueGenerationStrategy.IdentityColumn),
            Name = table.Column<string>(type: "varchar(255)", nullable: false),
            IsDeleted = table.Column<bool>(type: "tinyint(1)", nullable: false)
        }, constraints: table => table.PrimaryKey("PK_scripts", x => x.Id));

        migrationBuilder.CreateTable("steps", table => new
        {
            Id = table.Column<int>(type: "int", nullable: false).Annotation(Identity, MySQLValueGenerationStrategy.IdentityColumn),
            ScriptId = table.Column<int>(type: "int", nullable: false),
            Order = table.Column<int>(type: "int", nullable: false),
            Name = table.Column<string>(type: "varchar(255)", nullable: false),
            Method = table.Column<string>(type: "varchar(255)", nullable: false)
        }, constraints: table =>
        {
            table.PrimaryKey("PK_steps", x => x.Id);
            table.ForeignKey("FK_steps_scripts_ScriptId", x => x.ScriptId, "scripts", "Id", onDelete: ReferentialAction.Cascade);
        });

        migrationBuilder.CreateIndex("IX_steps_ScriptId", "steps", "ScriptId");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable("steps");
        migrationBuilder.DropTable("scripts");
        migrationBuilder.DropTable("users");
    }
}

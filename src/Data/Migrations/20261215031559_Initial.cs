/*
 * Builds the MySQL schema for companies, their Valridex sign accounts, the agent ids attached to a
 * sign, the ticket lines read from sales reports, a log of report reads and a reader status table,
 * and removes it all on rollback. Up creates each referenced table before the tables that point at
 * it: Companies before ValridexSigns, and ValridexSigns before NoneAirAgents and valridex_data.
 * Down drops them in the reverse direction, so no foreign key ever points at a missing table.
 * reader_status and VedcomRuns stand alone, with no keys to other tables.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using MySql.EntityFrameworkCore.Metadata;

#nullable disable

namespace RalviBex.Data.Migrations
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Sets utf8mb4 as the database's default character set, so text columns can hold any
            // Unicode character, including four-byte ones. Each table below repeats the setting
            // for itself.
            migrationBuilder.AlterDatabase()
                .Annotation("MySQL:Charset", "utf8mb4");

            // Companies comes first because ValridexSigns references it. The IdentityColumn
            // strategy makes Id AUTO_INCREMENT, so MySQL assigns it on insert. StorageTarget holds
            // the TicketStorage enum as its number (0, 1 or 2), and SqlitePath is nullable.
            migrationBuilder.CreateTable(
                name: "Companies",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySQL:ValueGenerationStrategy", MySQLValueGenerationStrategy.IdentityColumn),
                    Name = table.Column<string>(type: "varchar(200)", maxLength: 200, nullable: false),
                    IsActive = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    StorageTarget = table.Column<int>(type: "int", nullable: false),
                    SqlitePath = table.Column<string>(type: "varchar(500)", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Companies", x => x.Id);
                })
                .Annotation("MySQL:Charset", "utf8mb4");

            // reader_status has no generated key, so the writer supplies RunningId; the SQLite
            // copy of this table uses the single row with RunningId 1. ErrorMsg is longtext, so
            // its length has no practical limit.
            migrationBuilder.CreateTable(
                name: "reader_status",
                columns: table => new
                {
                    RunningId = table.Column<int>(type: "int", nullable: false),
                    IsRunning = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    IsButootaRead = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    CheckTime = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    ErrorMsg = table.Column<string>(type: "longtext", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_reader_status", x => x.RunningId);
                })
                .Annotation("MySQL:Charset", "utf8mb4");

            // SignId here is varchar(20) with no foreign key, unlike the int SignId of the other
            // tables. A log row therefore has no link to ValridexSigns and stays when its sign is
            // deleted.
            migrationBuilder.CreateTable(
                name: "VedcomRuns",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySQL:ValueGenerationStrategy", MySQLValueGenerationStrategy.IdentityColumn),
                    SignId = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: true),
                    RowCount = table.Column<int>(type: "int", nullable: false),
                    TotalRow = table.Column<int>(type: "int", nullable: true),
                    RemainingRow = table.Column<int>(type: "int", nullable: true),
                    InsertedDate = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    InsertedTime = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    BaseUrl = table.Column<string>(type: "longtext", nullable: true),
                    StartDate = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    EndDate = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    EndDateCount = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_VedcomRuns", x => x.Id);
                })
                .Annotation("MySQL:Charset", "utf8mb4");

            // Each sign account belongs to one company through CompId. LastInsertedDate, StartDate
            // and SearchCursorDate are nullable, so a new account can start with none of them set.
            migrationBuilder.CreateTable(
                name: "ValridexSigns",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySQL:ValueGenerationStrategy", MySQLValueGenerationStrategy.IdentityColumn),
                    CompId = table.Column<int>(type: "int", nullable: false),
                    Username = table.Column<string>(type: "varchar(100)", maxLength: 100, nullable: false),
                    PasswordEncrypted = table.Column<string>(type: "varchar(500)", maxLength: 500, nullable: false),
                    LoginUrl = table.Column<string>(type: "varchar(300)", maxLength: 300, nullable: false),
                    IsActive = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    LastInsertedDate = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    StartDate = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    SearchCursorDate = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    NoFile = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    NoneAir = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    VendorFT = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: true),
                    Currency = table.Column<string>(type: "varchar(10)", maxLength: 10, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ValridexSigns", x => x.Id);
                    // Cascade: deleting a company deletes its sign accounts, and through the
                    // cascade on NoneAirAgents, their agent rows as well.
                    table.ForeignKey(
                        name: "FK_ValridexSigns_Companies_CompId",
                        column: x => x.CompId,
                        principalTable: "Companies",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                })
                .Annotation("MySQL:Charset", "utf8mb4");

            // Each row ties one AgentId string to a sign. Nothing here stops the same AgentId from
            // being listed twice for one sign.
            migrationBuilder.CreateTable(
                name: "NoneAirAgents",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySQL:ValueGenerationStrategy", MySQLValueGenerationStrategy.IdentityColumn),
                    SignId = table.Column<int>(type: "int", nullable: false),
                    AgentId = table.Column<string>(type: "varchar(50)", maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NoneAirAgents", x => x.Id);
                    table.ForeignKey(
                        name: "FK_NoneAirAgents_ValridexSigns_SignId",
                        column: x => x.SignId,
                        principalTable: "ValridexSigns",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                })
                .Annotation("MySQL:Charset", "utf8mb4");

            // IssueDate and FlightDate are text, not dates. They keep whatever form they were
            // written in and compare as strings. The five money columns are decimal(18,3): up to
            // 15 digits before the point and three after.
            migrationBuilder.CreateTable(
                name: "valridex_data",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySQL:ValueGenerationStrategy", MySQLValueGenerationStrategy.IdentityColumn),
                    CompId = table.Column<int>(type: "int", nullable: false),
                    SignId = table.Column<int>(type: "int", nullable: true),
                    PaxName = table.Column<string>(type: "varchar(200)", maxLength: 200, nullable: true),
                    Pnr = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: true),
                    Route = table.Column<string>(type: "varchar(100)", maxLength: 100, nullable: true),
                    TktClass = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: true),
                    Ticket = table.Column<string>(type: "varchar(50)", maxLength: 50, nullable: true),
                    Coupon = table.Column<string>(type: "varchar(10)", maxLength: 10, nullable: true),
                    CarrierId = table.Column<string>(type: "varchar(10)", maxLength: 10, nullable: true),
                    IssueDate = table.Column<string>(type: "varchar(30)", maxLength: 30, nullable: true),
                    Flt = table.Column<string>(type: "varchar(50)", maxLength: 50, nullable: true),
                    FlightDate = table.Column<string>(type: "varchar(50)", maxLength: 50, nullable: true),
                    Status = table.Column<string>(type: "varchar(10)", maxLength: 10, nullable: true),
                    Fare = table.Column<decimal>(type: "decimal(18,3)", nullable: false),
                    TotalTax = table.Column<decimal>(type: "decimal(18,3)", nullable: false),
                    Comm = table.Column<decimal>(type: "decimal(18,3)", nullable: false),
                    Total = table.Column<decimal>(type: "decimal(18,3)", nullable: false),
                    Balance = table.Column<decimal>(type: "decimal(18,3)", nullable: false),
                    AgentId = table.Column<string>(type: "varchar(50)", maxLength: 50, nullable: true),
                    VendorId = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: true),
                    Curr = table.Column<string>(type: "varchar(10)", maxLength: 10, nullable: true),
                    ClientId = table.Column<string>(type: "varchar(50)", maxLength: 50, nullable: true),
                    InsertedDate = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    IsTransfered = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    IsUpdated = table.Column<bool>(type: "tinyint(1)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_valridex_data", x => x.Id);
                    // No onDelete is given, so this key uses NO ACTION, and MySQL refuses to
                    // delete a sign that still has ticket rows. A row with a null SignId is tied
                    // to no sign. CompId has an index but no foreign key, so ticket rows are not
                    // removed with their company.
                    table.ForeignKey(
                        name: "FK_valridex_data_ValridexSigns_SignId",
                        column: x => x.SignId,
                        principalTable: "ValridexSigns",
                        principalColumn: "Id");
                })
                .Annotation("MySQL:Charset", "utf8mb4");

            // Indexes on the foreign key columns let joins and cascades find child rows without
            // scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_NoneAirAgents_SignId",
                table: "NoneAirAgents",
                column: "SignId");

            // CompId gets its own index even though it has no foreign key, so filtering ticket
            // rows by company can use an index.
            migrationBuilder.CreateIndex(
                name: "IX_valridex_data_CompId",
                table: "valridex_data",
                column: "CompId");

            // Not unique: it serves lookups by SignId alone or by SignId and Ticket, but the
            // database itself does not stop the same ticket line from being stored twice for a
            // sign. The SQLite file gets an index with the same name and columns.
            migrationBuilder.CreateIndex(
                name: "IX_valridex_data_SignId_Ticket",
                table: "valridex_data",
                columns: new[] { "SignId", "Ticket" });

            migrationBuilder.CreateIndex(
                name: "IX_ValridexSigns_CompId",
                table: "ValridexSigns",
                column: "CompId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Children are dropped first. NoneAirAgents and valridex_data reference ValridexSigns,
            // which references Companies, so the reverse order would fail on the foreign keys.
            migrationBuilder.DropTable(
                name: "NoneAirAgents");

            migrationBuilder.DropTable(
                name: "reader_status");

            migrationBuilder.DropTable(
                name: "valridex_data");

            migrationBuilder.DropTable(
                name: "VedcomRuns");

            migrationBuilder.DropTable(
                name: "ValridexSigns");

            migrationBuilder.DropTable(
                name: "Companies");
        }
    }
}

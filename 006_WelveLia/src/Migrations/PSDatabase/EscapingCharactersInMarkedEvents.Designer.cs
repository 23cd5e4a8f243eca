using Microsoft.EntityFrameworkCore.Migrations;

namespace WelveLia.Migrations.PSDatabase;

public partial class EscapingCharactersInMarkedEvents : Migration;

#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure; 
using Microsoft.EntityFrameworkCore.Migrations; 
using WelveLia.Infrastructure.Persistence.Context; 

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20231128091746_AddedDefaultStylesToNotationElement")]
    public partial class AddedDefaultStylesToNotationElement : Migration
    {
    }
}

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    public partial class AddAdditionalFieldsOnActivityDimensional : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}

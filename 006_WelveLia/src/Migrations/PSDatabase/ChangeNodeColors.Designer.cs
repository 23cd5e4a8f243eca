#pragma warning disable 1591

namespace WelveLia.Migrations.PSDatabase
{
    partial class ChangeNodeColors
    {
    }
}

#pragma warning restore 1591

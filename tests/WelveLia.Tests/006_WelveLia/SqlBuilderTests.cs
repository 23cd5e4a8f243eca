using WelveLia.Infrastructure.Persistence.Builders.Impls.Postgres;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.DDLQueryBuilders;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Exceptions;
using Xunit;

namespace WelveLia.Tests.Server;

public class SqlBuilderTests
{
    [Fact]
    public void CreateTableWritesBooleanDefaultsInlineAndOtherDefaultsAsLiterals()
    {
        var builder = new CreateTableQueryBuilder(new PostgresDialect())
            .WithTableName("t")
            .AddColumn("flag", "bool", isNotNull: true, defaultValue: true)
            .AddColumn("name", "varchar(50)", isUnique: true, defaultValue: "x");

        Assert.Equal("CREATE TABLE IF NOT EXISTS t (\"flag\" BOOL NOT NULL DEFAULT True, \"name\" VARCHAR(50) NULL UNIQUE DEFAULT 'x');",
            builder.Build());
        Assert.Empty(builder.GetParameters());
    }

    [Fact]
    public void BuildingTwiceOrWithoutTableNameThrows()
    {
        var builder = new CreateTableQueryBuilder(new PostgresDialect()).AddColumn("a", "int");
        Assert.Throws<SqlBuilderException>(() => builder.Build());
        Assert.Throws<SqlBuilderException>(() => builder.Build());
        Assert.Throws<SqlBuilderException>(() => new CreateTableQueryBuilder(new PostgresDialect()).AddColumn("", "int"));
    }
}

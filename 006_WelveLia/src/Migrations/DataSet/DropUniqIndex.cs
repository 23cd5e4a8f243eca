/*
 * Replaces the unique constraint on the foreign-key column of ProperyTable in the DataSets schema
 * with ordinary indexes, one per FK column. Up drops the constraint through the FluentMigrator
 * builder. It then uses the migration's connection and transaction to read the FK column names
 * from information_schema and create an index for each. Down drops those indexes by the same
 * derived names and then restores the unique constraint. Both directions do nothing when the table
 * does not exist.
 */
using System.Collections.Generic;
using System.Data;
using FluentMigrator;
using Npgsql;
using WelveLia.Infrastructure.Persistence.Configuration;
using WelveLia.Shared.Constants;

namespace WelveLia.Migrations.DataSet
{
    /// <summary>
    /// Миграция для дропа дефолтного уникального индекса на таблице свойств рдя колонок внешних ключей
    /// </summary>
    [Migration(1)]
    public partial class DropUniqIndex : Migration
    {
        public override void Up()
        {
            // The whole step is skipped when the table is absent, so it can run on databases where
            // ProperyTable was never created.
            if (Schema.Schema(SchemaNames.DataSets).Table("ProperyTable").Exists())
            {
                // The constraint name comes from the same helper and arguments as in Down, so both
                // directions refer to one name.
                Delete.UniqueConstraint(DataSetConstants.PropertyTable.GetDefaultUniqIndex("ProperyTable", DataSetConstants.PropertyTable.FkColumnName()))
                .FromTable("ProperyTable")
                .InSchema(SchemaNames.DataSets);

                //Создание индексов, которые ранее были уникальными
                Execute.WithConnection((connection, transaction) =>
                {
                    List<string> columns = new List<string>();
                    using (IDbCommand command = connection.CreateCommand())
                    {
                        // Binding the transaction keeps these statements inside the transaction
                        // the runner opened for this migration.
                        command.Transaction = transaction;

                        // выборка всех полей таблицы ProperyTable с внешним ключом на DataSet
                        command.CommandText = "SELECT column_name FROM information_schema.columns WHERE table_name = @1 AND column_name LIKE '%FK_%';";
                        command.Parameters.Add(new NpgsqlParameter("@1", "ProperyTable"));

                        IDataReader reader = command.ExecuteReader();
                        while (reader.Read())
                        {
                            if (!reader.IsDBNull(0))
                            {
                                columns.Add(reader.GetString(0));
                            }
                        }
                        // The reader is disposed before the loop below, since Npgsql does not run
                        // a second command on a connection while a reader is still open.
                        reader.Dispose();

                        // The same command object is reused for CREATE INDEX statements that carry
                        // no parameters, so the @1 parameter is removed first.
                        command.Parameters.Clear();

                        foreach (var column in columns)
                        {
                            string index = DataSetConstants.PropertyTable.GetDefaultIndex("ProperyTable", column);
                            // PostgreSQL keeps at most 63 characters of an identifier, so cutting
                            // the name here makes it equal to the stored name and lets Down's DROP
                            // find it; shorter names pass unchanged.
                            if (index.Length > 63)
                                index = index.Substring(0, 63);

                            // IF NOT EXISTS lets the step run again without failing when an index
                            // with that name is already present.
                            string sqlQuery = $"CREATE INDEX IF NOT EXISTS \"{index}\" ON \"{SchemaNames.DataSets}\".\"ProperyTable\" (\"{column}\");";
                            command.CommandText = sqlQuery;
                            command.ExecuteNonQuery();
                        }
                    }
                });
            }
        }

        public override void Down()
        {
            if (Schema.Schema(SchemaNames.DataSets).Table("ProperyTable").Exists())
            {
                //Подчищаем созданные индексы
                Execute.WithConnection((connection, transaction) =>
                {
                    List<string> columns = new List<string>();
                    using (IDbCommand command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;

                        // выборка всех полей таблицы ProperyTable с внешним ключом на DataSet
                        command.CommandText = "SELECT column_name FROM information_schema.columns WHERE table_name = @1 AND column_name LIKE '%FK_%';";
                        command.Parameters.Add(new NpgsqlParameter("@1", "ProperyTable"));

                        IDataReader reader = command.ExecuteReader();
                        while (reader.Read())
                        {
                            if (!reader.IsDBNull(0))
                            {
                                columns.Add(reader.GetString(0));
                            }
                        }
                        command.Parameters.Clear();
                        reader.Dispose();

                        foreach (var column in columns)
                        {
                            string index = DataSetConstants.PropertyTable.GetDefaultIndex("ProperyTable", column);
                            if (index.Length > 63)
                                index = index.Substring(0, 63);

                            // The per-column indexes are dropped before the unique constraint is
                            // recreated below.
                            string sqlQuery = $"DROP INDEX IF EXISTS \"{SchemaNames.DataSets}\".\"{index}\";";
                            command.CommandText = sqlQuery;
                            command.ExecuteNonQuery();
                        }
                    }
                });

                //Создание исходного уникального индекса
                Create.UniqueConstraint(DataSetConstants.PropertyTable.GetDefaultUniqIndex("ProperyTable", DataSetConstants.PropertyTable.FkColumnName()))
                    .OnTable("ProperyTable")
                    .WithSchema(SchemaNames.DataSets)
                    .Column(DataSetConstants.PropertyTable.FkColumnName());
            }
        }
    }
}

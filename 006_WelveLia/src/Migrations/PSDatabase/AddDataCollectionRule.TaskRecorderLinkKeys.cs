/*
 * Configures the keys of the DataCollectionRuleTaskRecorder link table on a table builder whose
 * column type is known only as the generic TColumns. It builds the column-selector lambdas by hand
 * with expression trees, then sets a composite primary key and two cascading foreign keys into the
 * BusinessKit schema.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
using System;
using System.Linq.Expressions;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    public partial class AddDataCollectionRule : Migration
    {

        private static void ConfigureTaskRecorderLinkKeys<TColumns>(CreateTableBuilder<TColumns> table)
        {
            var x = Expression.Parameter(typeof(TColumns), "x");
            // Expression.Property throws if TColumns has no property with this name, so the column
            // object passed in must expose both names.
            var dataCollectionRulesId = Expression.Property(x, "DataCollectionRulesId");
            var taskRecordersId = Expression.Property(x, "TaskRecordersId");
            // The Tuple of the two property types yields x => new
            // Tuple<..>(x.DataCollectionRulesId, x.TaskRecordersId), which EF reads as a
            // two-column key in that order.
            var keyType = typeof(Tuple<,>).MakeGenericType(dataCollectionRulesId.Type, taskRecordersId.Type);
            var keyColumns = Expression.New(
                keyType.GetConstructor(new[] { dataCollectionRulesId.Type, taskRecordersId.Type }),
                dataCollectionRulesId,
                taskRecordersId);

            table.PrimaryKey("PK_DataCollectionRuleTaskRecorder", Expression.Lambda<Func<TColumns, object>>(keyColumns, x));
            // With Cascade, deleting a DataCollectionRules or TaskRecorders row also deletes its
            // link rows.
            table.ForeignKey(
                                    name: "FK_DataCollectionRuleTaskRecorder_DataCollectionRules_DataColl~",
                                    column: Expression.Lambda<Func<TColumns, object>>(dataCollectionRulesId, x),
                                    principalTable: "DataCollectionRules",
                                    principalColumn: "Id",
                                    principalSchema: "BusinessKit",
                                    onDelete: ReferentialAction.Cascade);
            table.ForeignKey(
                                    name: "FK_DataCollectionRuleTaskRecorder_TaskRecorders_TaskRecordersId",
                                    column: Expression.Lambda<Func<TColumns, object>>(taskRecordersId, x),
                                    principalTable: "TaskRecorders",
                                    principalColumn: "Id",
                                    principalSchema: "BusinessKit",
                                    onDelete: ReferentialAction.Cascade);
        }
    }
}

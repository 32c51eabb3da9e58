/*
 * Migration 4 gives each coil row its own auto-increment coilID key, keeps coilNumber plus
 * machineID unique, adds a userID column and installs two database routines. ChangePlanogram
 * upserts a coil by that pair and returns its coilID. SyncPlanogram queues a sync request for a
 * coil under record type 6. Up also seeds the recordtype names, and Down undoes the schema changes
 * in reverse order.
 */
using System;
using System.Linq;
using FluentMigrator;

namespace MigrateTSV
{
    [Migration(4)]
    public class PropaneExpress : Migration
    {
        public override void Up()
        {
            // A table holds only one primary key, so the composite key must be dropped before
            // coilID can take its place.
            Execute.Sql("ALTER TABLE coil DROP PRIMARY KEY;");

            Execute.Sql("ALTER TABLE coil ADD coilID INT PRIMARY KEY AUTO_INCREMENT;");
            // This unique index makes a repeated coilNumber and machineID hit ON DUPLICATE KEY in
            // ChangePlanogram, so no second row is added.
            Execute.Sql("CREATE UNIQUE INDEX uniq_machine_coil_idx ON coil(coilNumber, machineID);");

            
            Create.Column("userID").OnTable("coil").AsInt32();
            
            Execute.Sql("DROP FUNCTION IF EXISTS ChangePlanogram;");
            // Setting coilID = LAST_INSERT_ID(coilID) on the update path makes LAST_INSERT_ID
            // return the existing row's ID, so the function returns the coilID whether it inserted
            // or updated. userID is written only on insert.
            Execute.Sql(@"CREATE FUNCTION ChangePlanogram(in_coilNumber varchar(10),in_capacity int,in_productID int,in_selection varchar(5),in_machineID int, in_userID int)
RETURNS int
BEGIN 
INSERT INTO coil (coilNumber, machineID, capacity, productID, selection, userID)
VALUES (in_coilNumber, in_machineID, in_capacity, in_productID, in_selection, in_userID)
ON DUPLICATE KEY UPDATE productID = in_productID, capacity = in_capacity, selection = in_selection, coilID = LAST_INSERT_ID(coilID);
RETURN LAST_INSERT_ID();
END");

            Execute.Sql("DROP PROCEDURE IF EXISTS SyncPlanogram;");
            Execute.Sql(@"CREATE PROCEDURE SyncPlanogram(coilID int)
BEGIN
	INSERT INTO syncrequest (RecordTypeID, RecordID, RequestTime)
	VALUES (6, coilID, SysDate());
END");

            Insert.IntoTable("recordtype").Row(new { RecordTypeID = 6, RecordType = "Planogram" });
            Insert.IntoTable("recordtype").Row(new { RecordTypeID = 5, RecordType = "Inventory" });
            Insert.IntoTable("recordtype").Row(new { RecordTypeID = 4, RecordType = "Event" });
            Insert.IntoTable("recordtype").Row(new { RecordTypeID = 2, RecordType = "SalesXact" });
        }

        public override void Down()
        {
            Delete.FromTable("syncrequest").Row(new { RecordTypeID = 2 });
            Delete.FromTable("syncrequest").Row(new { RecordTypeID = 4 });
            Delete.FromTable("syncrequest").Row(new { RecordTypeID = 5 });
            Delete.FromTable("syncrequest").Row(new { RecordTypeID = 6 });

            Delete.FromTable("recordtype").Row(new { RecordTypeID = 2 });
            Delete.FromTable("recordtype").Row(new { RecordTypeID = 4 });
            Delete.FromTable("recordtype").Row(new { RecordTypeID = 5 });
            Delete.FromTable("recordtype").Row(new { RecordTypeID = 6 });

            Delete.Column("userID").FromTable("coil");
            
            // Dropping coilID also removes its primary key, which leaves room to restore the
            // composite key at the end.
            Delete.Column("coilID").FromTable("coil");
            Delete.Index("uniq_machine_coil_idx").OnTable("coil");
            Execute.Sql("DROP PROCEDURE IF EXISTS SyncPlanogram;");
            Execute.Sql("DROP FUNCTION IF EXISTS `tsv`.`ChangePlanogram`;");
            Execute.Sql("ALTER TABLE coil ADD PRIMARY KEY(coilNumber, machineID);");
        }
    }
}

/*
 * Version 22 reshapes the coil table for physical mapping and installs two stored procedures that
 * use it. Up adds a mappedTo column if it is absent and gives capacity, productID and userID
 * integer defaults. It then swaps the uniq_machine_coil_idx index for a unique index on coilNumber
 * alone and recreates UpdateMapping and FetchMap. UpdateMapping depends on that unique index to
 * turn a repeated coil number into an update.
 */
using FluentMigrator;
using System;

namespace MigrateTSV
{
      [Migration(22)]
    public class AddMapTable : Migration
    {
       
        public override void Up()
        {

            // The existence checks on the column and on both indexes let Up run against a database
            // that already has some of these changes without failing on them.
            var exists = Schema.Table("coil").Column("mappedTo").Exists();
            if (!exists)
                Alter.Table("coil")
                    .AddColumn("mappedTo")
                    .AsString(32)
                    .NotNullable()
                    .WithDefaultValue("");           
            // These defaults fill the columns that UpdateMapping's insert leaves out, so a new
            // coil row starts with capacity 0, productID -1 and userID 0.
            Alter.Column("capacity")
                .OnTable("coil")
                .AsInt32()
                .WithDefaultValue(0);
            Alter.Column("productID")
                .OnTable("coil")
                .AsInt32()
                .WithDefaultValue(-1);
            Alter.Column("userID")
                .OnTable("coil")
                .AsInt32()
                .WithDefaultValue(0);
                
            exists = Schema.Table("coil").Index("uniq_machine_coil_idx").Exists();
            
            if(exists) 
                Delete.Index("uniq_machine_coil_idx").OnTable("coil");

            
            exists = Schema.Table("coil").Index("uniq_coil_idx").Exists();
            
            // Building this unique index fails if two coil rows already share a coil number.
            if(!exists) 
                Create.Index("uniq_coil_idx")
                    .OnTable("coil")
                    .WithOptions()
                    .Unique()
                    .OnColumn("coilNumber")
                    .Ascending();
            
            Execute.Sql(@"DROP PROCEDURE IF EXISTS `tsv`.`UpdateMapping`");
            // With coilNumber unique, calling UpdateMapping(5, '12', 'A3') when coil 12 already
            // exists updates that row's mappedTo and machineID instead of adding a second row.
            Execute.Sql(@"CREATE DEFINER=`root`@`localhost` PROCEDURE `UpdateMapping`(in_machineID integer, in_coilNumber varchar(32), in_mappedTo varchar(256))
BEGIN 
/* =============================================
-- Author:	Pat Example
-- Create date: 4/10/2015
-- Revision:	1.0
-- Description:	Set physical mapping on coil
-- ===========================================*/
INSERT INTO coil(coilNumber, machineID, mappedTo)
VALUES (in_coilNumber, in_machineID, in_mappedTo)
ON DUPLICATE KEY UPDATE
  mappedTo=in_mappedTo,machineID=in_machineID;
END");
            Execute.Sql(@"DROP PROCEDURE IF EXISTS `tsv`.`FetchMap`");
            // Casting coilNumber to UNSIGNED sorts numerically, so coil 10 follows coil 9 rather
            // than coil 1.
            Execute.Sql(@"CREATE DEFINER=`root`@`localhost` PROCEDURE `FetchMap`(in_machineID integer)
BEGIN
SELECT machineID, coilNumber, mappedTo FROM coil
WHERE machineID = in_machineID
ORDER BY CAST(coilNumber as UNSIGNED);
END");
        }

        public override void Down()
        {


        }


    }
}

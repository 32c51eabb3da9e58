/*
 * Version 15 adds nullable finalQuantity and reasonCode columns to coilqty when finalQuantity is
 * missing. It does this with a throwaway procedure that is created, called once and dropped.
 */
using FluentMigrator;

namespace MigrateTSV
{
      [Migration(15)]
    public class AddMissingFinalQuantity : Migration
    {
       
        public override void Up()
        {
            Execute.Sql(@"DROP PROCEDURE IF EXISTS `tsv`.`AddInventoryFixColumns`");
            // IF blocks are only allowed inside stored programs, hence the procedure. The check
            // looks at finalQuantity alone, so if that column exists reasonCode is not added
            // either.
            Execute.Sql(@"CREATE PROCEDURE `tsv`.`AddInventoryFixColumns`()
BEGIN
IF NOT EXISTS (SELECT NULL
            FROM INFORMATION_SCHEMA.COLUMNS
           WHERE table_name = 'coilqty'
             AND table_schema = 'tsv'
             AND column_name = 'finalQuantity')
THEN
  ALTER TABLE `coilqty` ADD `finalQuantity` int(11) NULL;
  ALTER TABLE `coilqty` ADD `reasonCode` int(11) NULL;
END IF;
END");
            Execute.Sql(@"CALL AddInventoryFixColumns()");
            Execute.Sql(@"DROP PROCEDURE AddInventoryFixColumns");
            
        }

        public override void Down()
        {


        }


    }
}

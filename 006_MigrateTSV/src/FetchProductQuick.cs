/*
 * Version 20 recreates FetchProductQuick as a procedure that returns every row and column of the
 * viewproducts view with no filter.
 */
using FluentMigrator;

namespace MigrateTSV
{
      [Migration(20)]
    public class FetchProductQuick : Migration
    {
       
        public override void Up()
        {
            Execute.Sql(@"DROP PROCEDURE IF EXISTS `tsv`.`FetchProductQuick`");
            Execute.Sql(@"CREATE DEFINER=`root`@`localhost` PROCEDURE `FetchProductQuick`()
BEGIN
SELECT * FROM viewproducts;
END");
        }
       

        public override void Down()
        {


        }


    }
}

/*
 * Version 10 recreates AmendSalesTransaction, which sets the card transaction ID and amount on one
 * salestransaction row and queues a syncrequest for it.
 */
using FluentMigrator;

namespace MigrateTSV
{
      [Migration(10)]
    public class AmendSalesXactSP : Migration
    {
       
        public override void Up()
        {
            Execute.Sql( @"DROP PROCEDURE IF EXISTS `tsv`.`AmendSalesTransaction`");
            // The sync row stores RecordTypeID 2, the sales transaction ID and the current time
            // from SysDate. Dropping first lets the create succeed when the procedure already
            // exists.
            Execute.Sql( @"CREATE DEFINER=`root`@`localhost` PROCEDURE `AmendSalesTransaction`(salesTransID int, cardTransID int, transAmount decimal(10,2))
BEGIN
	UPDATE salestransaction SET CardTransID = cardTransID, TransAmount = transAmount WHERE TransID = salesTransID;
	insert into syncrequest 
	(RecordTypeID, RecordID, RequestTime)
	values
	(2, salesTransID, SysDate());
END");
        
            
        }

        public override void Down()
        {


        }


    }
}

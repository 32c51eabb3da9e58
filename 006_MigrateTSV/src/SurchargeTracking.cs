/*
 * Migration 13 adds a nullable TEXT Surcharges column to salestransaction and rebuilds
 * AddSalesTransaction with an extra surcharges argument that is stored in that column. Down
 * restores the earlier ten-argument procedure and then drops the column.
 */
using System;
using FluentMigrator;

namespace MigrateTSV
{
    [Migration(13)]
    public class SurchargeTracking : Migration
    {
        public override void Up()
        {
            this.Alter.Table("salestransaction")
                .AddColumn("Surcharges").AsCustom("TEXT").Nullable();

            Execute.Sql(@"DROP PROCEDURE IF EXISTS `tsv`.`AddSalesTransaction`");
            
Execute.Sql(@"CREATE DEFINER=`root`@`localhost` PROCEDURE `AddSalesTransaction`(InOut transID int, transamount decimal(10, 2), tenderTypeID int,
	cashReceived decimal(10, 2), cashDispensed decimal(10, 2), cardTransID int, couponID int, discountAmount decimal(10, 2), customerID int, shopperID int, surcharges text)
BEGIN
	insert into salestransaction (TransID, TransTime, TransAmount, TenderTypeID, 
		CashReceived, CashDispensed, CardTransID, CouponID, DiscountAmount, CustomerID, ShopperID, Surcharges)
	values
	(transID, SysDate(), transAmount, tenderTypeID,
		cashReceived, cashDispensed, cardTransID, couponID, discountAmount, customerID, shopperID, surcharges);
	
	
	IF transID is NULL then
		set transID = LAST_INSERT_ID() ;
	END IF;
	
	insert into syncrequest 
	(RecordTypeID, RecordID, RequestTime)
	values
	(2, transID, SysDate());
END");
        }

        public override void Down()
        {
            Execute.Sql(@"DROP PROCEDURE IF EXISTS `tsv`.`AddSalesTransaction`");
            
Execute.Sql(@"CREATE DEFINER=`root`@`localhost` PROCEDURE `AddSalesTransaction`(InOut transID int, transamount decimal(10, 2), tenderTypeID int,
	cashReceived decimal(10, 2), cashDispensed decimal(10, 2), cardTransID int, couponID int, discountAmount decimal(10, 2), customerID int, shopperID int)
BEGIN
	insert into salestransaction (TransID, TransTime, TransAmount, TenderTypeID, 
		CashReceived, CashDispensed, CardTransID, CouponID, DiscountAmount, CustomerID, ShopperID)
	values
	(transID, SysDate(), transAmount, tenderTypeID,
		cashReceived, cashDispensed, cardTransID, couponID, discountAmount, customerID, shopperID);
	
	
	IF transID is NULL then
		set transID = LAST_INSERT_ID() ;
	END IF;
	
	insert into syncrequest 
	(RecordTypeID, RecordID, RequestTime)
	values
	(2, transID, SysDate());
END");

            // The column is dropped only after the procedure that writes to it has been replaced.
            this.Delete.Column("Surcharges").FromTable("salestransaction");
        }
    }
}

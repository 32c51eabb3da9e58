/*
 * Widens the card authorization and settlement transaction IDs to 200-character strings, as
 * migration version 12. It also recreates the two procedures that write those columns, so their
 * parameters match the new type. Each procedure is dropped with IF EXISTS before it is created
 * again. Down empties the affected tables, narrows the columns back to int(19) NOT NULL, and
 * recreates both procedures with int parameters.
 */
using FluentMigrator;

namespace MigrateTSV
{
    [Migration(12)]
    public class FixAuthSettleIDType : Migration
    {
        public override void Up()
        {
            Alter.Table("cardtransaction")
                 .AlterColumn("AuthTransactionID").AsString(200);

            Alter.Table("cardsettlerequest")
                .AlterColumn("AuthTransactionID").AsString(200);

            Alter.Table("cardsettletransaction")
                .AlterColumn("SettleTransactionID").AsString(200);

            Execute.Sql("DROP PROCEDURE IF EXISTS `tsv`.`AddCardSettleReq`");

            // The parameter is varchar(200) so string IDs reach the widened column unchanged; an
            // int parameter could not carry them.
            Execute.Sql(@"CREATE DEFINER=`root`@`localhost` PROCEDURE `AddCardSettleReq`(authTransactionID varchar(200), transactionAmount decimal(10,2), cardTransID int)
BEGIN
insert into cardsettlerequest (AuthTransactionID, TransactionAmount, CardTransID, RequestTime)
values (authTransactionID, transactionAmount,	cardTransID, SysDate());
END");

            Execute.Sql("DROP PROCEDURE IF EXISTS `tsv`.`AddCardTransaction`");

            // The new key is read with Last_Insert_ID() right after the cardtransaction insert. It
            // goes into the out parameter and is then used to queue a syncrequest row with record
            // type 1.
            Execute.Sql(
@"CREATE DEFINER=`root`@`localhost` PROCEDURE `AddCardTransaction`(tenderTypeID int, cardNumber varchar(4), 
authTransAmount decimal(10,2), isApproved bool, authTransactionID varchar(200), out cardTransID int)
BEGIN
	
	insert into cardtransaction 
	(TransTime, TenderTypeID, CardNumber, AuthTransAmount, 
	IsApproved, AuthTransactionID)
	values
	(SysDate(), tenderTypeID, cardNumber, authTransAmount,
	isApproved, authTransactionID);
	set cardTransID = Last_Insert_ID();
	insert into syncrequest 
	(RecordTypeID, RecordID, RequestTime)
	values
	(1, cardTransID, SysDate());
END");
        }

        public override void Down()
        {
            // Rows are deleted before each column goes back to int(19) NOT NULL, so no stored
            // string ID has to be converted. A rollback therefore discards all card settlement
            // data.
            Delete.FromTable("cardsettletransaction").AllRows();

            Alter.Table("cardsettletransaction")
                .AlterColumn("SettleTransactionID").AsCustom("int(19)").NotNullable();


            Delete.FromTable("cardsettlerequest").AllRows();

            Alter.Table("cardsettlerequest")
                .AlterColumn("AuthTransactionID").AsCustom("int(19)").NotNullable();

            // Sales detail and sales rows are cleared along with card transactions before
            // cardtransaction's column is narrowed, so these tables end up completely empty.
            Delete.FromTable("salestransactiondetail").AllRows();
            Delete.FromTable("salestransaction").AllRows();
            Delete.FromTable("cardtransaction").AllRows();


            Alter.Table("cardtransaction")
                 .AlterColumn("AuthTransactionID").AsCustom("int(19)").NotNullable();


            Execute.Sql("DROP PROCEDURE IF EXISTS `tsv`.`AddCardTransaction`");

            Execute.Sql(
@"CREATE DEFINER=`root`@`localhost` PROCEDURE `AddCardTransaction`(tenderTypeID int, cardNumber varchar(4), 
authTransAmount decimal(10,2), isApproved bool, authTransactionID int, out cardTransID int)
BEGIN
	
	insert into cardtransaction 
	(TransTime, TenderTypeID, CardNumber, AuthTransAmount, 
	IsApproved, AuthTransactionID)
	values
	(SysDate(), tenderTypeID, cardNumber, authTransAmount,
	isApproved, authTransactionID);
	set cardTransID = Last_Insert_ID();
	insert into syncrequest 
	(RecordTypeID, RecordID, RequestTime)
	values
	(1, cardTransID, SysDate());
END");

            Execute.Sql("DROP PROCEDURE IF EXISTS `tsv`.`AddCardSettleReq`");

            Execute.Sql(@"CREATE DEFINER=`root`@`localhost` PROCEDURE `AddCardSettleReq`(authTransactionID int, transactionAmount decimal(10,2), cardTransID int)
BEGIN
insert into cardsettlerequest (AuthTransactionID, TransactionAmount, CardTransID, RequestTime)
values (authTransactionID, transactionAmount,	cardTransID, SysDate());
END");
        }
    }
}

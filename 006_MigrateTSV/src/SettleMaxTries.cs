/*
 * Version 21 adds retry tracking to cardsettlerequest with LastTry and Tries columns, registers
 * event types 4009 and 8000, and makes coupon EndDate nullable. Down removes only the two new
 * columns.
 */
using FluentMigrator;
using System;

namespace MigrateTSV
{
      [Migration(21)]
    public class SettleMaxTries : Migration
    {
       
        public override void Up()
        {
            Alter.Table("cardsettlerequest")
                .AddColumn("LastTry")
                .AsDateTime()
                .Nullable();
            // The default of 0 gives existing settle requests a starting try count, since the
            // column is not nullable.
            Alter.Table("cardsettlerequest")
                .AddColumn("Tries")
                .AsInt32()
                .NotNullable()
                .WithDefaultValue(0);

            // Plain inserts with no existence check, like those in migration 14.
            Insert.IntoTable("eventtype").Row(new { eventTypeId = 4009, type ="Settle Permafail"});
            Insert.IntoTable("eventtype").Row(new { eventTypeId = 8000, type="No response"});
            
            Alter.Table("coupon")
                .AlterColumn("EndDate")
                .AsDateTime()
                .Nullable();
        }

        public override void Down()
        {
            Delete.Column("Tries").FromTable("cardsettlerequest");
            Delete.Column("LastTry").FromTable("cardsettlerequest");
        }


    }
}

/*
 * Seeds the eventtype table with nine rows, IDs 4000 through 4008, naming card processor and risk
 * authorization outcomes, as schema version 14. Up adds the rows and Down leaves the table as it
 * is.
 */
using FluentMigrator;

namespace MigrateTSV
{
      [Migration(14)]
    public class AddCCEventTypes : Migration
    {
       
        public override void Up()
        {
            // Each Row call is a plain insert with no existence check, unlike the NOT EXISTS guard
            // that AddEvent uses in later migrations.
            Insert.IntoTable("eventtype").Row(new { eventTypeId = 4000, type ="Processor Connection Failure"});
            Insert.IntoTable("eventtype").Row(new { eventTypeId = 4001, type ="Card Declined By Processor"});
            Insert.IntoTable("eventtype").Row(new { eventTypeId = 4002, type ="Unknown Processor Failure"});
            Insert.IntoTable("eventtype").Row(new { eventTypeId = 4003, type ="Swipe corrupted"});
            Insert.IntoTable("eventtype").Row(new { eventTypeId = 4004, type ="Risk Auth Connection Failure"});
            Insert.IntoTable("eventtype").Row(new { eventTypeId = 4005, type ="Risk Auth Card Declined"});
            Insert.IntoTable("eventtype").Row(new { eventTypeId = 4006, type ="Risk Auth Failed"});
            Insert.IntoTable("eventtype").Row(new { eventTypeId = 4007, type ="Risk Auth Success"});
            Insert.IntoTable("eventtype").Row(new { eventTypeId = 4008, type ="Risk Auth Queued"});
        
            
        }

        public override void Down()
        {


        }


    }
}

/*
 * Version 16 registers event types for non-fatal tool and elevator faults in the 2000 range, and
 * for coin and note validators and the coin dispenser in the 6000 range. Up routes every entry
 * through AddEvent, which quotes the text and inserts the row only when its ID is not yet present.
 * IDs already in eventtype keep their existing text.
 */
using FluentMigrator;
using System;

namespace MigrateTSV
{
      [Migration(16)]
    public class AddMoreEventTypes: Migration
    {
       
        
        
        /// <summary>
        /// Builds one INSERT ... SELECT per call. The derived table tmp yields a single row holding
        /// the ID and text, and the NOT EXISTS filter drops that row when eventtype already has the
        /// ID, so calling AddEvent(2000, ...) twice leaves one row.
        /// </summary>
        private void AddEvent(int eventTypeId, string eventType)
        {
            // Doubling single quotes keeps any quote in the text inside the SQL literal; no entry
            // in this Up contains one.
            eventType = eventType.Replace("'", "''");
            Execute.Sql(@"INSERT INTO eventtype (EventTypeId, Type)
SELECT * FROM (SELECT " + eventTypeId + @", '" + eventType + @"') AS tmp
WHERE NOT EXISTS (
    SELECT eventTypeId FROM eventtype WHERE eventTypeId = " + eventTypeId + @"
) LIMIT 1;
");
        }
        
        /// <summary>
        /// IDs run without gaps within each block, 2000 to 2015 and 6000 to 6028, grouped by device
        /// as the comments below mark.
        /// </summary>
        public override void Up()
        {
            //2000 range: non-fatal errors
            AddEvent(2000, "Tools Other Status");
            AddEvent(2001, "Tools Invalid Tray Requested");
            AddEvent(2002, "Tools Invalid Channel Requested");
            AddEvent(2003, "Tools Empty Channel");
            AddEvent(2004, "Tools Fault In Elevator Motor");
            AddEvent(2005, "Tools Fault In Elevator Belt");
            AddEvent(2006, "Tools Fault In Phototransistors");
            AddEvent(2007, "Tools No Channel Detected");
            AddEvent(2008, "Tools Fault In Product Detector");
            AddEvent(2009, "Tools Product Under Elevator Alarm");
            AddEvent(2010, "Tools Error Elev Approaching Position");
            AddEvent(2011, "Tools Elev Cannot Find Channel or Tray");
            AddEvent(2012, "Tools Elev Cannot Find Delivery Position");
            AddEvent(2013, "Tools Elev Interior Blocked");
            AddEvent(2014, "Tools Error In Tester Of Product Detector");
            AddEvent(2015, "Tools Automatic Door Faulty");
            
            
            // # 6000-6999: items relating to bill devices
            // coin validator
            AddEvent(6000, "Coin Unit Reported Fault");
            AddEvent(6001, "Coin Unit Timeout");
            AddEvent(6002, "Coin Self-Test Refused");
            AddEvent(6003, "Coin Reject Coin");
            AddEvent(6004, "Coin Inhibited Coin");
            AddEvent(6005, "Coin Fraud Attempt");
            AddEvent(6006, "Coin Acceptor Jam");
            AddEvent(6007, "Coin Sorter Jam");
            AddEvent(6008, "Coin Internal Problem");
            AddEvent(6009, "Coin Unclassified Event");
            // bill validator
            AddEvent(6010, "Note Unit Reported Fault");
            AddEvent(6011, "Note Unit Timeout");
            AddEvent(6012, "Note Self Test Refused");
            AddEvent(6013, "Note Reject Note");
            AddEvent(6014, "Note Inhibited Note");
            AddEvent(6015, "Note Note Misread");
            AddEvent(6016, "Note Fraud Attempt");
            AddEvent(6017, "Note Acceptor Jam");
            AddEvent(6018, "Note Note Returned");
            AddEvent(6019, "Note Stacker Problem");
            AddEvent(6020, "Note Internal Error");
            AddEvent(6021, "Note Unclassified Event");
            // coin dispenser
            AddEvent(6022, "Coin Dispenser Reported Fault");
            AddEvent(6023, "Coin Dispenser Timeout");
            AddEvent(6024, "Coin Dispenser Self Test Refused");
            AddEvent(6025, "Coin Dispenser Fraud Attempt");
            AddEvent(6026, "Coin Dispenser Update");
            // coinbag is full, but there's still coin in the dispenser
            AddEvent(6027, "Bill Coin Overflow");
            // EZDispense failed to payout
            AddEvent(6028, "Payout Failed");
        }

        public override void Down()
        {


        }


    }
}

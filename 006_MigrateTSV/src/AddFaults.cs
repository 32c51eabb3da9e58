/*
 * Adds event types 2016 through 2021 for keypad, thermometer, temperature expiry and power
 * detector faults as version 23. Each goes through AddEvent, which inserts a row only when its ID
 * is still absent.
 */
using FluentMigrator;
using System;

namespace MigrateTSV
{
      [Migration(23)]
    public class AddFaults : Migration
    {
       
        
        
        private void AddEvent(int eventTypeId, string eventType)
        {
            // Doubling each single quote keeps the text inside the SQL string literal, so Can't
            // becomes Can''t.
            eventType = eventType.Replace("'", "''");
            Execute.Sql(@"INSERT INTO eventtype (EventTypeId, Type)
SELECT * FROM (SELECT " + eventTypeId + @", '" + eventType + @"') AS tmp
WHERE NOT EXISTS (
    SELECT eventTypeId FROM eventtype WHERE eventTypeId = " + eventTypeId + @"
) LIMIT 1;
");
        }
        
        public override void Up()
        {
           AddEvent(2016, "Keypad disconnected");
            AddEvent(2017, "Thermometer disconnected");
            AddEvent(2018, "Thermometer programming lost");
            AddEvent(2019, "Thermometer faulty");
            AddEvent(2020, "Product expired because of temperature");
            AddEvent(2021, "Power consumption detector faulty");
        }

        public override void Down()
        {


        }


    }
}

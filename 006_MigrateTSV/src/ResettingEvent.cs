/*
 * Version 25 adds event type 2022, Reset completed, through the same guarded AddEvent insert used
 * in the other event migrations.
 */
using FluentMigrator;
using System;

namespace MigrateTSV
{
      [Migration(25)]
    public class ResettingEvent : Migration
    {
       
        
        
        /// <summary>
        /// The NOT EXISTS filter makes the insert do nothing when ID 2022 already exists, and that
        /// row keeps its current text.
        /// </summary>
        private void AddEvent(int eventTypeId, string eventType)
        {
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
           AddEvent(2022, "Reset completed");
        }

        public override void Down()
        {


        }


    }
}

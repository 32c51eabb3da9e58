/*
 * Recreates vieweffectiveoverrides, as version 11, to list the productoverride rows in force right
 * now. A null termination date or hour bound leaves that side open. Hour bounds are inclusive, so
 * an endHour of 17 still matches at 17:45.
 */
using FluentMigrator;

namespace MigrateTSV
{
    [Migration(11)]
    public class FixViewEffectiveOverrides : Migration
    {
        public override void Up()
        {
            Execute.Sql("DROP VIEW IF EXISTS `tsv`.`vieweffectiveoverrides`");
            Execute.Sql(@"CREATE ALGORITHM=UNDEFINED DEFINER=`root`@`localhost` SQL SECURITY DEFINER VIEW `vieweffectiveoverrides` AS
SELECT * FROM productoverride PO
WHERE       PO.effectiveDate <= NOW()
	AND COALESCE(PO.terminationDate, NOW()) >= NOW()
	AND COALESCE(PO.startHour, HOUR(NOW())) <= HOUR(NOW())
	AND COALESCE(PO.endHour, HOUR(NOW())) >= HOUR(NOW())");
        }

        public override void Down()
        {
            
        }
    }
}

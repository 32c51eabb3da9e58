/*
 * A FluentMigrator schema migration that adds a four-row drop-ship type lookup table, new columns
 * on product, coil and salestransactiondetail, and new tables for users, product overrides with
 * per-override attribute values, category attribute values and shipping orders. Up creates each
 * referenced table before anything that points at it, so dropshiptype comes before the product and
 * productoverride keys, productoverride before productoverrideattribute, and shiporder before the
 * salestransactiondetail column. Down undoes this in roughly reverse order, removing every foreign
 * key before the column or table it sits on or points at.
 */
using System;
using FluentMigrator;

namespace MigrateTSV
{
    /// <summary>
    /// Version 5 places this migration in the ordered sequence, so Up runs when upgrading past 5
    /// and Down when rolling back below it.
    /// </summary>
    [Migration(5)]
    public class ProductOverride : Migration
    {
        public override void Up()
        {
            // typeID has no identity, so its key values come only from the explicit rows inserted
            // below.
            Create.Table("dropshiptype")
                .WithColumn("typeID").AsInt32().PrimaryKey().NotNullable()
                .WithColumn("type").AsString(50).NotNullable()
                .WithColumn("description").AsString(200).NotNullable();
            // The ids 0 to 3 are the values dropShipID columns refer to. The product columns added
            // next are either nullable or carry defaults, so existing rows get null, false or an
            // empty moniker instead of failing the NOT NULL constraint.
            Insert.IntoTable("dropshiptype")
                .Row(new { typeID = 0, type = "Unspecified", description = "Unspecified or no drop ship or browsing support" })
                .Row(new { typeID = 1, type = "DropShipAllowed", description = "Offer drop ship on stockout" })
                .Row(new { typeID = 2, type = "DropShipOnly", description = "Drop ship only" })
                .Row(new { typeID = 3, type = "BrowseOnly", description = "Allow browsing only" })
            ;

            // Product
            Alter.Table("product")
                .AddColumn("dropShipID").AsInt32().Nullable().ForeignKey("dropshiptype", "typeID")
                .AddColumn("maxLifetimeDays").AsInt32().Nullable()
                .AddColumn("isDeleted").AsBoolean().NotNullable().WithDefaultValue(false)
                .AddColumn("moniker").AsString(100).NotNullable().WithColumnDescription("Human-machine readable tag for linking to a product").WithDefaultValue("")
            ;

            // Coil
            Alter.Table("coil")
                .AddColumn("spoiledAsOf").AsDateTime().Nullable()
            ;

            // User
            Create.Table("user")
                .WithColumn("userMachineID").AsInt32().PrimaryKey().NotNullable()
                .WithColumn("userName").AsString(50).NotNullable()
                .WithColumn("pinCode").AsString(15).NotNullable()
                .WithColumn("isActive").AsBoolean().NotNullable()
            ;

            // These foreign keys get no explicit names, so Down removes them by naming the same
            // table and column pairs. effectiveDate is required while the termination date, the
            // hours and the priority may be null, and no range is enforced on startHour or endHour
            // here.
            Create.Table("productoverride")
                .WithColumn("productOverrideID").AsInt32().PrimaryKey().NotNullable().Identity()
                .WithColumn("productID").AsInt32().NotNullable().ForeignKey("product", "productID")
                .WithColumn("overrideMoniker").AsString(100).NotNullable().WithColumnDescription("Human-machine readable tag for linking to an on override")

                .WithColumn("effectiveDate").AsDateTime().NotNullable()
                .WithColumn("terminationDate").AsDateTime().Nullable()
                .WithColumn("startHour").AsInt32().Nullable()
                .WithColumn("endHour").AsInt32().Nullable()
                .WithColumn("priority").AsInt32().Nullable()

                .WithColumn("productName").AsString(2048).Nullable()
                .WithColumn("productDescription").AsString(2048).Nullable()
                .WithColumn("price").AsCurrency().Nullable()
                .WithColumn("dropShipID").AsInt32().Nullable().ForeignKey("dropshiptype", "typeID")
            ;

            // The foreign keys are named explicitly so Down can drop them by name, and the
            // attribute table must already exist for this to succeed.
            Create.Table("productoverrideattribute")
                .WithColumn("productOverrideAttributeID").AsInt32().PrimaryKey().Identity()
                .WithColumn("productOverrideID").AsInt32().ForeignKey("FK_poaid_poid", "productoverride", "productOverrideID")
                .WithColumn("attributeID").AsInt32().ForeignKey("FK_poaid_attrid", "attribute", "attributeID")
                .WithColumn("value").AsString(254).NotNullable()
            ;
            // The productcategory and attribute tables must already exist, since both keys
            // reference them.
            Create.Table("categoryattribute")
                .WithColumn("categoryAttributeID").AsInt32().PrimaryKey().Identity()
                .WithColumn("categoryID").AsInt32().ForeignKey("FK_catattr_catid", "productcategory", "productCategoryID")
                .WithColumn("attributeID").AsInt32().ForeignKey("FK_catattr_attrid", "attribute", "attributeID")
                .WithColumn("value").AsString(254).NotNullable()
            ;

            // isCancelled defaults to false, so inserts may omit it.
            Create.Table("shiporder")
                .WithColumn("shipOrderID").AsInt32().PrimaryKey().Identity()
                .WithColumn("name").AsString(200).NotNullable()
                .WithColumn("address1").AsString(200).NotNullable()
                .WithColumn("address2").AsString(200).Nullable()
                .WithColumn("city").AsString(200).Nullable()
                .WithColumn("state").AsString(2).NotNullable()
                .WithColumn("zip").AsString(10).NotNullable()
                .WithColumn("email").AsString(200).Nullable()
                .WithColumn("phone").AsString(30).Nullable()
                .WithColumn("shipMethod").AsString().Nullable()
                .WithColumn("shipToken").AsString().Nullable()
                .WithColumn("shippingAmount").AsDecimal().Nullable()
                .WithColumn("isCancelled").AsBoolean().NotNullable().WithDefaultValue(false)
            ;

            // The column is nullable, so existing detail rows stay valid with no ship order.
            Alter.Table("salestransactiondetail")
                .AddColumn("ShipOrderID").AsInt32().ForeignKey("FK_std_shiporderid", "shiporder", "ShipOrderID").Nullable()
            ;
        }

        /// <summary>
        /// Keys go first in each group because a referenced table or constrained column cannot be
        /// dropped while the constraint remains.
        /// </summary>
        public override void Down()
        {
            // The key must be removed before the column it constrains.
            Delete.ForeignKey("FK_std_shiporderid").OnTable("salestransactiondetail");
            Delete.Column("ShipOrderID").FromTable("SalesTransactionDetail");
            // shiporder is dropped only after the detail column referencing it is gone.
            Delete.Table("shiporder");

            Delete.ForeignKey("FK_catattr_catid").OnTable("categoryattribute");
            Delete.ForeignKey("FK_catattr_attrid").OnTable("categoryattribute");
            Delete.Table("categoryattribute");

            Delete.ForeignKey("FK_poaid_poid").OnTable("productoverrideattribute");
            Delete.ForeignKey("FK_poaid_attrid").OnTable("productoverrideattribute");
            Delete.Table("productoverrideattribute");
            // Without a name, the key is identified by its source and target columns, matching the
            // unnamed key created in Up.
            Delete.ForeignKey().FromTable("productoverride").ForeignColumn("productID").ToTable("product").PrimaryColumn("productID");
            Delete.ForeignKey().FromTable("productoverride").ForeignColumn("dropShipID").ToTable("dropshiptype").PrimaryColumn("typeID");
            Delete.Table("productoverride");
            // user has no foreign keys, so it is dropped directly.
            Delete.Table("user");

            Delete.Column("spoiledAsOf").FromTable("coil");

            // Removing this key frees both the product column and dropshiptype for deletion.
            Delete.ForeignKey().FromTable("product").ForeignColumn("dropShipID").ToTable("dropshiptype").PrimaryColumn("typeID");
            Delete.Column("dropShipID").FromTable("product");
            Delete.Column("maxLifetimeDays").FromTable("product");
            Delete.Column("isDeleted").FromTable("product");
            Delete.Column("moniker").FromTable("product");

            // Dropped last, after both tables that referenced it have released their keys.
            Delete.Table("dropshiptype");
        }
    }
}

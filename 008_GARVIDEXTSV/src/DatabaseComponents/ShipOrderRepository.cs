/*
 * Holds shipping order details and stores them in the shiporder MySQL table through Helpers.Query.
 * ShipOrderRepository_MySql reads one order by ID and inserts new orders, writing the generated ID
 * back onto the object. Update rewrites every column of an order, and Delete marks the order
 * cancelled instead of removing the row. Create and Update share one parameter-binding helper, so
 * both write the same set of columns.
 */
using System;
using System.Text;
using System.Reflection;
using MySql.Data.MySqlClient;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.DatabaseComponents {
  public class ShipOrder {
    public int? ShipOrderId { get; set; }
    public string Name { get; set; }
    public string Address1 { get; set; }
    public string Address2 { get; set; }
    public string City { get; set; }
    public string State { get; set; }
    public string Zip { get; set; }
    public string Email { get; set; }
    public string Phone { get; set; }
    public string ShipMethod { get; set; }
    public decimal? ShipAmount { get; set; }
    public string ShipToken { get; set; }
    public bool IsCancelled { get; set; }
    /// <summary>
    /// Resets every property, including IsCancelled back to false, so the instance can be reused
    /// for another order.
    /// </summary>
    public void Clear() {
      ShipOrderId = null;
      Name = null;
      Address1 = null;
      Address2 = null;
      City = null;
      State = null;
      Zip = null;
      Email = null;
      Phone = null;
      ShipMethod = null;
      ShipAmount = null;
      ShipToken = null;
      IsCancelled = false;
    }
  }

  public class ShipOrderRepository_MySql : IRepository<ShipOrder> {
    private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
    private readonly string _tsvDbCnstr = System.Configuration.ConfigurationManager.ConnectionStrings["MySQLConnectionStr"].ConnectionString;

    public ShipOrderRepository_MySql() {
      try {
        log4net.Config.XmlConfigurator.Configure();
      } catch (Exception ex) {
        _log.Error("Caught Exception in ::ShipOrderRepository_MySql[" + ex.Message + "]", ex);
      }
    }

    /// <summary>
    /// Returns the first matching row only, or null when nothing matches. A NULL in address2 or
    /// shippingAmount reads as null; a NULL in any other read column throws from the Get* calls.
    /// </summary>
    private ShipOrder QueryReadOne(string query, Action<MySqlParameterCollection> setParams) {
      ShipOrder shipOrder = null;
      Helpers.Query(query, setParams,
        row => {
          // Builds the order from named columns; ShipOrderId is read with GetInt32, so every order
          // read back has an ID.
          shipOrder = new ShipOrder {
            ShipOrderId = row.GetInt32("shipOrderID"),
            Name = row.GetString("name"),
            Address1 = row.GetString("address1"),
            Address2 = row.IsDBNull(row.GetOrdinal("address2")) ? null : row.GetString("address2"),
            City = row.GetString("city"),
            State = row.GetString("state"),
            Zip = row.GetString("zip"),
            Email = row.GetString("email"),
            Phone = row.GetString("phone"),
            ShipMethod = row.GetString("shipMethod"),
            ShipAmount = row.IsDBNull(row.GetOrdinal("shippingAmount")) ? (decimal?)null : row.GetDecimal("shippingAmount"),
            ShipToken = row.GetString("shipToken"),
            IsCancelled = row.GetBoolean("isCancelled")
          };
          // Returning false makes Helpers.Query stop after this first row.
          return false;
        });
      return shipOrder;
    }

    public ShipOrder Get(int id) {
      // Returns null when no row has the given ID; cancelled orders are still returned, with
      // IsCancelled true.
      return QueryReadOne(@"
SELECT shipOrderId, name, address1, address2, city, state, zip, email, phone, shipMethod, shippingAmount, shipToken, isCancelled
FROM shiporder
WHERE shipOrderID = @ShipOrderID
", p => p.AddWithValue("@ShipOrderID", id)
);
    }

    public ShipOrder GetByName(string name) {
      // Always throws NotSupportedException; this repository reads orders only by ID.
      throw new NotSupportedException();
    }

    public ShipOrder Create(ShipOrder o) {
      Helpers.Query(
@"INSERT INTO shiporder(
 name,  address1,  address2,  city, state, zip, email, phone, shipMethod, shippingAmount, shipToken, isCancelled)
VALUES               (@Name, @Address1, @Address2, @City, @State, @Zip, @Email, @Phone, @ShipMethod, @ShipAmount, @ShipToken, @IsCancelled)",
        p => PassShipOrder(o, p), null, pp => {
          // The insert leaves out shipOrderID, so the database generates it. That key is narrowed
          // to int and stored on the caller's object, which is also the object returned.
          o.ShipOrderId = (int)(pp.LastInsertedId);
        });
      _log.InfoFormat("Created ship order, ID# {0}", o.ShipOrderId);
      return o;
    }

    private static void PassShipOrder(ShipOrder o, MySqlParameterCollection p) {
      // Parameter names leave out the @ used in the SQL; MySQL Connector/NET matches them to the
      // @-prefixed placeholders.
      p.Add("Name", MySqlDbType.VarChar, 200).Value = o.Name;
      p.Add("Address1", MySqlDbType.VarChar, 200).Value = o.Address1;
      p.Add("Address2", MySqlDbType.VarChar, 200).Value = o.Address2;
      p.Add("City", MySqlDbType.VarChar, 200).Value = o.City;
      p.Add("State", MySqlDbType.VarChar, 2).Value = o.State;
      p.Add("Zip", MySqlDbType.VarChar, 10).Value = o.Zip;
      p.Add("Email", MySqlDbType.VarChar, 200).Value = o.Email;
      p.Add("Phone", MySqlDbType.VarChar, 30).Value = o.Phone;
      p.Add("ShipMethod", MySqlDbType.VarChar, 255).Value = o.ShipMethod;
      p.Add("ShipAmount", MySqlDbType.Decimal, 255).Value = o.ShipAmount;
      p.Add("ShipToken", MySqlDbType.VarChar, 255).Value = o.ShipToken;
      p.Add("IsCancelled", MySqlDbType.Byte, 1).Value = o.IsCancelled;
    }

    public void Update(ShipOrder o) {
      Helpers.Query(
@"UPDATE shiporder
 SET name=@Name, address1=@Address1, address2=@Address2, city=@City, state=@State, zip=@Zip,
     email=@Email, phone=@Phone, shipMethod=@ShipMethod, shippingAmount=@ShipAmount,
     shipToken=@ShipToken, isCancelled=@IsCancelled
WHERE shipOrderID=@ShipOrderID",
        p => {
          PassShipOrder(o, p);
          // Added after the shared fields so the WHERE clause targets the stored order; every
          // listed column is overwritten from the object's current values.
          p.Add("ShipOrderID", MySqlDbType.Int32, 11).Value = o.ShipOrderId;
        }, null, null);
    }

    public int Delete(int shipOrderId) {
      // A soft delete: the row stays and only isCancelled is set. The return value is the
      // affected-row count from Helpers.Query, which is 0 when no order has that ID.
      return Helpers.Query(@"UPDATE shiporder SET isCancelled=TRUE WHERE shipOrderID=@ShipOrderID",
        p => p.AddWithValue("@ShipOrderID", shipOrderId), null, null);
    }
  }
}

/*
 * Loads and stores Shopper records in a MySQL shopper table through Helpers.Query, with column
 * values passed as named parameters. Reads copy columns onto a Shopper by column name. Deletes
 * only set isDeleted, and reads and the name-uniqueness check skip such rows. Creating a shopper
 * inserts a row only when no active row has the same name. If a plain secret is supplied, it is
 * then hashed and written back with Update.
 */
using log4net;
using log4net.Ext.GARVIDEX;
using MySql.Data.MySqlClient;
using System;
using System.Configuration;
using System.Data;

namespace GARVIDEX.TSV.DatabaseComponents {
	public class ShopperRepository_MySql : IShopperRepository, IRepository<Shopper> {
		private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Field initializers run before the constructor body. If the "MySQLConnectionStr" entry is
		/// missing, the lookup returns null and .ConnectionString throws while the object is being
		/// constructed.
		/// </summary>
		private readonly string _tsvDbCnstr = ConfigurationManager.ConnectionStrings["MySQLConnectionStr"].ConnectionString;

		public ShopperRepository_MySql() {
			try {
				// Configures log4net from the application config; a failure is logged and
				// construction still completes.
				log4net.Config.XmlConfigurator.Configure();
			} catch (Exception e) {
				_log.Error("Caught Exception in ::ShopperRepository_MySql[" + e.Message + "]", e);
			}
		}

		/// <summary>
		/// Columns are matched by name, so their order does not matter. shopperID is skipped
		/// because the constructor already set it, and unknown columns are logged at Info level.
		/// </summary>
		private void ReadShopper(MySqlDataReader reader, Shopper shopper) {
			for (int ndx = 0; ndx < reader.FieldCount; ndx++) {
				
				switch (reader.GetName(ndx)) {
					case "shopperID": break;
					case "shopperName": shopper.ShopperName = reader.GetString(ndx); break;
					case "secret": shopper.HashedSecret = reader.GetString(ndx); break;
					case "emailAddress": shopper.EmailAddress = reader.GetString(ndx); break;
					case "lastName": shopper.LastName = reader.GetString(ndx); break;
					case "firstName": shopper.FirstName = reader.GetString(ndx); break;
					case "middleName": shopper.MiddleName = reader.GetString(ndx); break;
					case "isDeleted": break;
					default:
						_log.Info("Unimplemented field: " + reader.GetName(ndx));
						break;  
				}
			}
		}

		/// <summary>
		/// Returns null unless the row callback runs. The callback builds the Shopper from
		/// shopperID and then from the remaining columns.
		/// </summary>
		private Shopper QueryReadOne(string query, Action<MySqlParameterCollection> setParams) {
			Shopper shopper = null;
			Helpers.Query(query,
				setParams,
				delegate(MySqlDataReader row) {
					shopper = new Shopper(row.GetInt32("shopperID"));
					ReadShopper(row, shopper);
					return false;
				}, null);
			return shopper;
		}

		public Shopper Get(int id) {
			return QueryReadOne("SELECT * FROM shopper WHERE shopperID = @ShopperID AND NOT isDeleted", 
					p => p.AddWithValue("@ShopperID", id));
		}

		/// <summary>
		/// Stored names are trimmed and lowercased, so the argument must be in that form to match.
		/// </summary>
		public Shopper GetByName(String name) {
			return QueryReadOne("SELECT * FROM shopper WHERE shopperName = @ShopperName AND NOT isDeleted", 
					p => p.AddWithValue("@ShopperName", name));
		}

		public Shopper Create(Shopper o) {
			return CreateWithSecret(o, null);
		}

		/// <summary>
		/// INSERT ... SELECT FROM dual WHERE NOT EXISTS adds the row only when no active shopper
		/// already has the name. The last callback captures LastInsertedId, which newId then tests.
		/// </summary>
		public Shopper CreateWithSecret(Shopper o, string secret) {
			int newId = 0;
			Helpers.Query(@"INSERT INTO shopper (shopperName, secret, emailAddress, isDeleted, " +
						  @"lastName, firstName, middleName) " +
						  @"SELECT @ShopperName, @Secret, @EmailAddress, @IsDeleted, @LastName, @FirstName, " +
						  @"@MiddleName " +
						  @"FROM dual WHERE NOT EXISTS " +
						  @"(SELECT * FROM shopper WHERE shopperName=@ShopperName AND NOT isDeleted)",
			    delegate(MySqlParameterCollection p) {
			        p.AddWithValue("@ShopperName", o.ShopperName);
			        // A shopper without a hash is stored with an empty secret rather than NULL.
			        p.AddWithValue("@Secret", o.HashedSecret ?? "");
			        p.AddWithValue("@EmailAddress", o.EmailAddress);
			        p.AddWithValue("@LastName", o.LastName);
			        p.AddWithValue("@FirstName", o.FirstName);
			        p.AddWithValue("@MiddleName", o.MiddleName);
			        p.AddWithValue("@IsDeleted", false);
		        },
				null, pp => { newId = (int) pp.LastInsertedId; });
		    // Nothing is inserted while an active shopper has the name.
		    if (newId <= 0) {
		        throw new Exception("Shopper name " + o.ShopperName + " is already in use");
		    }
		    // The result is built from the input rather than re-read from the table, and its
		    // HashedSecret stays null unless a secret is given.
		    Shopper shopper = new Shopper(newId)
		    {
		        ShopperName = o.ShopperName,
                EmailAddress = o.EmailAddress,
                LastName = o.LastName,
                FirstName = o.FirstName,
                MiddleName = o.MiddleName
            };
		    // ShopperName is set just above, and it must be set before ChangeSecret because it
		    // selects the salt. Update then writes the hash in a second statement.
		    if (null != secret) {
                shopper.ChangeSecret(secret);
                Update(shopper);
            }
            return shopper;
		}

		/// <summary>
		/// Updates the row by id whatever its isDeleted flag; shopperName and isDeleted are never
		/// changed here.
		/// </summary>
		public void Update(Shopper shopper) {
			Helpers.Query(@"UPDATE shopper SET secret=@Secret, lastName=@LastName, " +
						  @"emailAddress=@EmailAddress, firstName=@FirstName, middleName=@MiddleName " +
						  @"WHERE shopperID=@ShopperID", 
			    delegate(MySqlParameterCollection p) {
			        p.AddWithValue("@Secret", shopper.HashedSecret);
			        p.AddWithValue("@EmailAddress", shopper.EmailAddress);
			        p.AddWithValue("@LastName", shopper.LastName);
			        p.AddWithValue("@FirstName", shopper.FirstName);
			        p.AddWithValue("@MiddleName", shopper.MiddleName);
			        p.AddWithValue("@ShopperID", shopper.ShopperId);
		        }, null, null);
		}

		/// <summary>
		/// Soft delete: the row stays in the table, but Get, GetByName and the create check ignore
		/// it afterwards. The method returns whatever Helpers.Query returns.
		/// </summary>
		public int Delete(int shopperId) {
			return Helpers.Query("UPDATE shopper SET isDeleted=TRUE WHERE shopperID=@ShopperID", 
			    p => p.AddWithValue("@ShopperID", shopperId), null, null);
		}
	}
}

/*
 * Stores and reads the program's records (events and their translations, transmitters, objects,
 * event descriptions and groups, connections and users) in MySQL tables. Each public method builds
 * one SQL statement and hands it to one of the Exec, ExecAndGetId, ExecScalar or Query helpers.
 * Each helper opens a fresh connection from ConnectionString, runs the statement and disposes the
 * connection before returning, so no connection is kept between calls. Reads turn DataTable rows
 * into domain objects by unboxing columns to fixed CLR types, and the row-reading methods return
 * null, not an empty array, when nothing matches. Numbers and dates are written into the SQL text,
 * while text fields are bound through MySqlParameter objects made by Param.
 */
using TordeMex;
using TordeMex.Domain;
using EldeRix.DataBase.Data;
using EldeRix.Domain;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;

namespace EldeRix.DataBase
{
    /// <summary>
    /// IDBResource backed by MySQL. An instance holds only the connection settings, not an open
    /// connection, so each call stands on its own.
    /// </summary>
    internal class MySqlDbResource : IDBResource
    {
        public string Host { get; }
        public string Port { get; }
        public string Login { get; }
        public string Password { get; }
        public string DataBaseName { get; }

        /// <summary>
        /// Set only by UpdateConnectionString, and the five settings properties are read-only, so
        /// the string built in the constructor stays fixed for the life of the instance.
        /// </summary>
        private string ConnectionString { get; set; }

        public MySqlDbResource(string host, string port, string login, string password, string dbName)
        {
            Host = host;
            Port = port;
            Login = login;
            Password = password;
            DataBaseName = dbName;
            // Must come after all five assignments, because the connection string is formatted
            // from these properties.
            UpdateConnectionString();
        }

        /// <summary>
        /// Runs a trivial server query; a working server returns one row, giving true. A failed
        /// open or query throws out of Query rather than returning false.
        /// </summary>
        public bool CheckConnection()
        {
            var tbl = Query("SELECT now()");
            return tbl?.Rows.Count > 0;
        }

        private void UpdateConnectionString()
        {
            // Pooling with up to 250 connections lets the open-per-call pattern of every helper
            // reuse physical connections. The charset fixes how text columns are encoded on the
            // wire.
            ConnectionString = string.Format("server={0};port={1};uid={2};pwd={3}" +
                                            ";database={4};charset=cp1251;pooling=true;maximumpoolsize=250;",
                                      Host, Port, Login, Password, DataBaseName);
        }

        /// <summary>
        /// A null value is replaced by an empty string, so a null description, colour or password
        /// is stored as '' rather than SQL NULL.
        /// </summary>
        private static MySqlParameter Param(string name, object value)
        {
            return new MySqlParameter(name, value ?? string.Empty);
        }

        /// <summary>
        /// Returns the affected-row count from ExecuteNonQuery. Most write methods turn it into a
        /// bool with &gt; 0, so a statement that matches no row reports false.
        /// </summary>
        public int Exec(string q)
        {
            using (var conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                var cmd = new MySqlCommand(q, conn);
                return cmd.ExecuteNonQuery();
            }
        }

        private int Exec(string q, params MySqlParameter[] parameters)
        {
            using (var conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                var cmd = new MySqlCommand(q, conn);
                cmd.Parameters.AddRange(parameters);
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the auto-increment id made by the insert in q, or 0 when Convert gets no usable
        /// value. Callers such as AddDevice treat 0 as failure.
        /// </summary>
        public uint ExecAndGetId(string q)
        {
            uint id;
            using (MySqlConnection conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                // last_insert_id() is tracked per connection. Appending it to the same command
                // keeps it on the connection that ran the insert; a separate call could get
                // another pooled connection. The insert yields no result set, so ExecuteScalar
                // reads the SELECT's value.
                MySqlCommand cmd = new MySqlCommand(q + ";SELECT CAST(last_insert_id() as UNSIGNED);", conn);
                id = Convert.ToUInt32(cmd.ExecuteScalar());
            }
            return id;
        }

        /// <summary>
        /// Parameterised twin of ExecAndGetId(string), used where the insert carries text fields.
        /// </summary>
        private uint ExecAndGetId(string q, params MySqlParameter[] parameters)
        {
            uint id;
            using (MySqlConnection conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                MySqlCommand cmd = new MySqlCommand(q + ";SELECT CAST(last_insert_id() as UNSIGNED);", conn);
                cmd.Parameters.AddRange(parameters);
                id = Convert.ToUInt32(cmd.ExecuteScalar());
            }
            return id;
        }

        /// <summary>
        /// Returns the raw first column of the first row: null when there are no rows, DBNull when
        /// the value is SQL NULL.
        /// </summary>
        public object ExecScalar(string q)
        {
            using (var conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                var cmd = new MySqlCommand(q, conn);
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// The adapter copies every row into the DataTable, so the returned table stays usable
        /// after the using block closes the connection.
        /// </summary>
        public DataTable Query(string q)
        {
            using (var conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                MySqlDataAdapter adapter = new MySqlDataAdapter(new MySqlCommand(q, conn));
                var tbl = new DataTable();
                adapter.Fill(tbl);
                return tbl;
            }
        }

        /// <summary>
        /// Parameterised twin of Query(string); AuthUser uses it so the login and password are
        /// bound, not spliced in.
        /// </summary>
        private DataTable Query(string q, params MySqlParameter[] parameters)
        {
            using (var conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                var cmd = new MySqlCommand(q, conn);
                cmd.Parameters.AddRange(parameters);
                MySqlDataAdapter adapter = new MySqlDataAdapter(cmd);
                var tbl = new DataTable();
                adapter.Fill(tbl);
                return tbl;
            }
        }

        /// <summary>
        /// Gives the server error number of a MySqlException and 0 for any other exception type.
        /// For example, a duplicate-key failure from AddTransmitter yields that MySQL error number,
        /// while an InvalidCastException yields 0.
        /// </summary>
        public int GetExceptionCode(Exception exception)
        {
            MySqlException sqlEx = exception as MySqlException;
            if (sqlEx is null)
            {
                return 0;
            }
            return sqlEx.Number;
        }

        #region DBEvent
        /// <summary>
        /// Both times use the yyyyMMddHHmmss digit form, which MySQL accepts as a DATETIME literal.
        /// Returns the new event id from ExecAndGetId.
        /// </summary>
        public uint InsertEvent(DBEvent dbEvent)
        {
            return ExecAndGetId(
                "INSERT INTO `events`(`object_id`, `connection_id`, `event_datetime`, `receive_datetime`, `event_attribute`, `event_code`, `section_number`, `zone_number`) " +
                $"VALUES ('{dbEvent.ObjectID}','{dbEvent.ConnectionID}','{dbEvent.EventTime:yyyyMMddHHmmss}'," +
                $"'{dbEvent.ReceiveTime:yyyyMMddHHmmss}','{dbEvent.Attribute}','{dbEvent.Code}','{dbEvent.Section}','{dbEvent.Zone}')");
        }

        /// <summary>
        /// The inner query takes the newest count events by id, and the outer query re-sorts them
        /// ascending. With ids 1..100 and count 50 the result is 51..100, oldest first. count 0
        /// gives LIMIT 0 and therefore null.
        /// </summary>
        public DBEvent[] GetEvents(uint count = 50)
        {
            var row = Query(
                    $@"SELECT * FROM (SELECT 	events.id,
                                    events.object_id,
                                    `objects`.`object_num`,
                                    events.connection_id,
		                            events.event_datetime,
		                            events.receive_datetime,
		                            events.event_code,
		                            events.event_attribute,
		                            events.section_number,
		                            events.zone_number 
                            FROM events
                            LEFT JOIN `objects` ON `events`.`object_id` = `objects`.`id`
                            ORDER BY id DESC
                            LIMIT {count}) as tmp ORDER BY tmp.id").Rows;

            if (row.Count == 0)
            {
                return null;
            }

            var events = new DBEvent[row.Count];

            for (int i = 0; i < row.Count; i++)
            {
                var r = row[i];
                // The unboxing casts need the driver to return exactly uint, byte and DateTime for
                // these columns; another column type throws InvalidCastException. object_num is
                // DBNull when the LEFT JOIN finds no object, and it is mapped to 0.
                events[i] = new DBEvent((uint)r["id"], (uint)r["object_id"], r["object_num"] is DBNull ? 0 : (uint)r["object_num"],
                    (uint)r["connection_id"], (DateTime)r["event_datetime"], (DateTime)r["receive_datetime"],
                    (byte)r["event_attribute"], (uint)r["event_code"], (byte)r["section_number"], (byte)r["zone_number"]);
            }
            return events;
        }

        /// <summary>
        /// Looks up one event with its object number; if the join produced more than one row, only
        /// the first is used.
        /// </summary>
        public DBEvent GetEventByID(uint eventID)
        {
            var row = Query(
                $@"SELECT
                                `events`.`id`,
                                `object_id`,
                                `objects`.`object_num`,
                                `connection_id`,
                                `event_datetime`,
                                `receive_datetime`,
                                `event_code`,
                                `event_attribute`,
                                `section_number`,
                                `zone_number`
                            FROM `events`
                            LEFT JOIN `objects` ON `events`.`object_id` = `objects`.`id` 
                            WHERE `events`.`id` = '{eventID}'"
                                                                       ).Rows;
            if (row.Count == 0)
            {
                return null;
            }
            var r = row[0];
            // An event whose object row is gone has object number 0, as in GetEvents.
            return new DBEvent((uint)r["id"], (uint)r["object_id"], r["object_num"] is DBNull ? 0 : (uint)r["object_num"], (uint)r["connection_id"],
                (DateTime)r["event_datetime"], (DateTime)r["receive_datetime"],
                (byte)r["event_attribute"], (uint)r["event_code"], (byte)r["section_number"], (byte)r["zone_number"]);
        }

        /// <summary>
        /// Archive of one object's events, newest first, each with its translation records. The
        /// LEFT JOIN to translated_events produces one row per translation, or one row with NULL
        /// translation columns for an event that has none. The loop folds those rows back into one
        /// DBEvent per id.
        /// </summary>
        public DBEvent[] GetEventsArchive(uint objID, bool usePeriod, DateTime startPeriod, DateTime endPeriod,
            bool useFilters, List<Tuple<uint, uint>> filters)
        {
            StringBuilder query = new StringBuilder("SELECT " +
                                                    "`events`.`id`,`events`.`object_id`,`objects`.`object_num`,`events`.`event_datetime`," +
                                                    "`events`.`connection_id`,`events`.`receive_datetime`, `events`.`event_code`, `events`.`event_attribute`," +
                                                    "`events`.`section_number`,`events`.`zone_number`, `translated_events`.`translated_datetime`," +
                                                    "`translated_events`.`connection_id` as `translated_conn_id`,`translated_events`.`status` " +
                                                    "FROM `events` LEFT JOIN `translated_events` ON `translated_events`.`event_id` = `events`.`id` " +
                                                    "LEFT JOIN `objects` ON `events`.`object_id` = `objects`.`id` " +
                                                    $"WHERE `events`.`object_id` = '{objID}'");
            if (usePeriod | useFilters) //в запросе присутствуют либо период либо фильтры
            {
                query.Append(" AND ");
                if (usePeriod)
                {
                    // The DateTime values are written as day.month.year hours:minutes:seconds, whatever
                    // the current culture, to match the str_to_date pattern.
                    query.Append($@"`events`.`receive_datetime` BETWEEN str_to_date('{startPeriod.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture)}', '%d.%m.%Y %H:%i:%s') 
                                                                        AND str_to_date('{endPeriod.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture)}', '%d.%m.%Y %H:%i:%s')");
                    if (useFilters) { query.Append(" AND "); }
                }
                if (useFilters)
                {
                    // Each filter becomes a quoted row constructor. Filters (5,1) and (7,0) give
                    // ('5','1'),('7','0'), matched as (event_code, event_attribute) pairs.
                    string strFilters = string.Join(",", filters.Select(t => $"('{t.Item1}','{t.Item2}')"));
                    query.Append($"(`events`.`event_code`, `events`.`event_attribute`) IN ({strFilters})");
                }
            }
            // Descending id order keeps all joined rows of one event next to each other, which the
            // folding loop below depends on.
            query.Append(" ORDER BY `events`.`id` DESC");
            DataRowCollection eventsRows = Query(query.ToString()).Rows;
            if (eventsRows.Count == 0) { return null; }

            List<DBEvent> events = new List<DBEvent>();

            // lastId is the id of the DBEvent being filled. A row whose id differs from it starts
            // a new DBEvent; a row with the same id only adds a translation.
            uint lastId = 0;
            for (int i = 0; i < eventsRows.Count; i++)
            {
                var e = eventsRows[i];
                if ((uint)e["id"] != lastId)
                {
                    events.Add(new DBEvent((uint)e["id"], (uint)e["object_id"], e["object_num"] is DBNull ? 0 : (uint)e["object_num"], (uint)e["connection_id"],
                                        (DateTime)e["event_datetime"], (DateTime)e["receive_datetime"],
                                        (byte)e["event_attribute"], (uint)e["event_code"], (byte)e["section_number"], (byte)e["zone_number"]));
                    lastId = (uint)e["id"];
                }
                // Translation columns are DBNull when the event has no translation row. Otherwise
                // the record goes onto events.Last(), which is the event of this row because rows
                // of one id are contiguous. Event 9 with two translations gives two rows, one
                // DBEvent and two AddTranslated calls.
                if (!(e["translated_datetime"] is DBNull))
                {
                    events.Last().AddTranslated((DateTime)e["translated_datetime"], (TranslatedMsgStatus)(byte)e["status"], (uint)e["translated_conn_id"]);
                }
            }
            return events.ToArray();
        }
        #endregion
        #region DBTranslatedEvents

        /// <summary>
        /// Upsert. A fresh key inserts a row; a key collision overwrites the time, status and
        /// connection of the existing row instead of failing. Status is stored as its byte value.
        /// </summary>
        public bool InsertTranslatedEvent(TranslatedEventInfo val)
        {
            return Exec($@"INSERT INTO 
                        `translated_events`(`event_id`,`translated_datetime`,`status`, `connection_id`) 
                    VALUES ('{val.EventID}','{val.TranslatedTime:yyyyMMddHHmmss}', '{(byte)val.TranslatedStatus}', '{val.TranslatedConnectionID}')
                    ON DUPLICATE KEY UPDATE 
                        `translated_datetime`=VALUES(`translated_datetime`), `status`=VALUES(`status`), 
                        `connection_id`=VALUES(`connection_id`)") > 0;
        }

        /// <summary>
        /// Returns the events that have a translation row for the given connection and status.
        /// Using IN over the subquery lists each event once, even if several translation rows
        /// match. The unqualified connection_id read here is the event's own column, not the
        /// translation's.
        /// </summary>
        public DBEvent[] GetTranslatedEvents(TranslatedMsgStatus translatedStatus, uint translatedConnectionID)
        {
            var row = Query(
                    $@"SELECT
                                `events`.`id`,
                                `object_id`,
                                `objects`.`object_num`,
                                `connection_id`,
                                `event_datetime`,
                                `receive_datetime`,
                                `event_code`,
                                `event_attribute`,
                                `section_number`,
                                `zone_number`
                            FROM `events`
                            LEFT JOIN `objects` ON `events`.`object_id` = `objects`.`id`
                            WHERE `events`.`id` IN 
		                            (SELECT `event_id` 
		                             FROM `translated_events`
                                     WHERE `translated_events`.`connection_id` = '{translatedConnectionID}' 
			                            AND `translated_events`.`status` = '{(byte)translatedStatus}')"
                                                                       ).Rows;

            if (row.Count == 0)
            {
                return null;
            }

            var translatedEvents = new DBEvent[row.Count];

            for (int i = 0; i < row.Count; i++)
            {
                var r = row[i];
                // An event whose object row was removed has object number 0, as in GetEvents.
                translatedEvents[i] = new DBEvent((uint)r["id"], (uint)r["object_id"], r["object_num"] is DBNull ? 0 : (uint)r["object_num"],
                                            (uint)r["connection_id"], (DateTime)r["event_datetime"], (DateTime)r["receive_datetime"],
                                            (byte)r["event_attribute"], (uint)r["event_code"], (byte)r["section_number"], (byte)r["zone_number"]);
            }
            return translatedEvents;
        }
        #endregion
        #region DBTransmitter

        /// <summary>
        /// Looks up a transmitter matching both id and password. ExecuteScalar returns null when
        /// nothing matches, which yields false with idInDB 0. On a match idInDB equals
        /// transmitterId, since the row is selected by that id.
        /// </summary>
        public bool CheckDevicePassword(out uint idInDB, uint transmitterId, uint password)
        {
            bool isAuthSuccess = false;
            using (MySqlConnection conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                MySqlCommand cmd = new MySqlCommand($"SELECT `id` FROM `transmitters` WHERE `id`='{transmitterId}' AND `password`='{password}';", conn);
                object objId = cmd.ExecuteScalar();
                if (!(objId is null))
                {
                    idInDB = (uint)objId;
                    isAuthSuccess = true;
                }
                else
                {
                    idInDB = 0;
                }
            }
            return isAuthSuccess;
        }

        /// <summary>
        /// Writes one timestamp column of the transmitter. The result is true when the server
        /// reports an affected row, and an unknown id gives false. The two methods below follow the
        /// same pattern.
        /// </summary>
        public bool UpdateLastMessageTime(uint id, DateTime time)
        {
            return Exec(
               $@"UPDATE `transmitters` SET `last_message_datetime`  = '{time:yyyyMMddHHmmss}' WHERE `id` = '{id}'"
            ) > 0;
        }

        public bool UpdateFirstConnectTime(uint id, DateTime time)
        {
            return Exec(
                $@"UPDATE `transmitters` SET `first_connect_datetime` = '{time:yyyyMMddHHmmss}' WHERE `id` = '{id}'"
            ) > 0;
        }

        public bool UpdateLostConnectTime(uint id, DateTime time)
        {
            return Exec(
                $@"UPDATE `transmitters` SET `lost_connect_datetime`  = '{time:yyyyMMddHHmmss}' WHERE `id` = '{id}'"
                ) > 0;
        }

        /// <summary>
        /// Reads one transmitter by id. The three time columns may be NULL: "as DateTime?" turns
        /// DBNull into null. description and the SIM columns are cast to string, so they must be
        /// non-NULL. Columns are read by name, so the SELECT order does not matter.
        /// </summary>
        public DBTransmitter GetTransmitterInfo(uint id)
        {
            var rows = Query($@"SELECT `password`,`description`,`handled`,`first_connect_datetime`, 
                                    `last_message_datetime`, `lost_connect_datetime`,
                                    `sim_num_one`, `sim_num_two`
                            FROM `transmitters`WHERE `id` = '{id}'").Rows;
            if (rows.Count == 0)
            {
                return null;
            }
            var r = rows[0];
            // The constructor takes first-connect, lost-connect, then last-message time, which
            // differs from the order in the SELECT.
            return new DBTransmitter
            (
                id,
                (uint)r["password"],
                (string)r["description"],
                (byte)r["handled"] > 0,
                r["first_connect_datetime"] as DateTime?,
                r["lost_connect_datetime"] as DateTime?,
                r["last_message_datetime"] as DateTime?,
                (string)r["sim_num_one"],
                (string)r["sim_num_two"]
            );

        }

        /// <summary>
        /// Same row mapping as GetTransmitterInfo, applied to every transmitter, with the id read
        /// from the row.
        /// </summary>
        public DBTransmitter[] GetTransmitters()
        {
            var rows = Query(@"SELECT `id`,`password`,`description`,`handled`,
                                    `first_connect_datetime`,`lost_connect_datetime`,`last_message_datetime`,
                                    `sim_num_one`, `sim_num_two`
                            FROM `transmitters`").Rows;
            if (rows.Count == 0)
            {
                return null;
            }
            DBTransmitter[] transmitters = new DBTransmitter[rows.Count];
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];

                transmitters[i] = new DBTransmitter(
                    (uint)r["id"],
                    (uint)r["password"],
                    (string)r["description"],
                    (byte)r["handled"] > 0,
                    r["first_connect_datetime"] as DateTime?,
                    r["lost_connect_datetime"] as DateTime?,
                    r["last_message_datetime"] as DateTime?,
                    (string)r["sim_num_one"],
                    (string)r["sim_num_two"]
                );
            }
            return transmitters;
        }

        /// <summary>
        /// The caller supplies the id, and handled is stored as 1 or 0. If the id collides with an
        /// existing key the server throws instead of updating; AddOrSetTransmitter is the
        /// overwriting form.
        /// </summary>
        public bool AddTransmitter(DBTransmitter val)
        {
            return Exec($@"INSERT INTO `transmitters`(`id`,`password`,`description`,`handled`,`sim_num_one`,`sim_num_two`) 
                            VALUE('{val.ID}', '{val.Password}',@description,'{(val.Handled ? 1 : 0)}',@simOne,@simTwo)",
                        Param("@description", val.Description), Param("@simOne", val.Sim1Num), Param("@simTwo", val.Sim2Num)) > 0;
        }

        /// <summary>
        /// Upsert keyed on the insert's key. On collision every column except id is replaced with
        /// val's values, reusing the same bound parameters in the update part.
        /// </summary>
        public bool AddOrSetTransmitter(DBTransmitter val)
        {
            return Exec($@"INSERT INTO `transmitters`(`id`,`password`,`description`,`handled`,`sim_num_one`,`sim_num_two`) 
                            VALUE('{val.ID}', '{val.Password}',@description,'{(val.Handled ? 1 : 0)}',@simOne,@simTwo)
                            ON DUPLICATE KEY UPDATE 
                                `password`='{val.Password}',
                                `description`=@description,
                                `handled`='{(val.Handled ? 1 : 0)}',
                                `sim_num_one`=@simOne,`sim_num_two`=@simTwo",
                        Param("@description", val.Description), Param("@simOne", val.Sim1Num), Param("@simTwo", val.Sim2Num)) > 0;
        }

        /// <summary>
        /// Multi-table delete. It removes the transmitter, all objects pointing to it and those
        /// objects' translation configs in one statement. The LEFT JOINs let the transmitter go
        /// even when it has no objects or configs. The affected count sums rows from all three
        /// tables.
        /// </summary>
        public bool DeleteTransmitter(uint id)
        {
            return Exec($@"DELETE `transmitters`, `objects` ,`translations_configurations`
                            FROM `transmitters`
                            LEFT JOIN `objects`
                            ON `transmitters`.`id` = `objects`.`transmitter_id`
                            LEFT JOIN `translations_configurations`
                            ON `objects`.`id` = `translations_configurations`.`object_id`
                            WHERE `transmitters`.`id` = '{id}'") > 0;
        }
        #endregion
        #region DBTranslationsInfo

        /// <summary>
        /// Removes every translation config of one object; an object with none gives false.
        /// </summary>
        public bool DeleteRetranslationsConfig(uint fromObjID)
        {
            return Exec($"DELETE FROM `translations_configurations` WHERE `object_id` = '{fromObjID}'") > 0;
        }

        /// <summary>
        /// Links the object to the connection taken from val.ToDBConnection.ID, so that property
        /// must be non-null.
        /// </summary>
        public bool AddRetranslationsConfig(DBTranslationInfo val)
        {
            return Exec($"INSERT INTO `translations_configurations`(`object_id`, `connection_id`) " +
                                $"VALUE ('{val.FromObjectID}','{val.ToDBConnection.ID}')") > 0;
        }

        /// <summary>
        /// The WHERE on connections.enabled turns the LEFT JOIN into a filter. Configs whose
        /// connection is disabled (see DeleteConnection) or missing have no '1' there and are
        /// dropped. The DBConnectionInfo built here carries null settings; GetConnectionInfo loads
        /// those.
        /// </summary>
        public DBTranslationInfo[] GetRetranslationsConfig(uint objID)
        {
            var rows = Query("SELECT `object_id`, `connection_id`,`connections`.`type`,`connections`.`protocol`,`connections`.`protocol_version` " +
                             "FROM `translations_configurations` LEFT JOIN `connections` ON `translations_configurations`.`connection_id`=`connections`.`id` " +
                             $@"WHERE `object_id` = '{objID}' AND `connections`.`enabled`='1'").Rows;
            if (rows.Count == 0)
            {
                return null;
            }
            DBTranslationInfo[] translations = new DBTranslationInfo[rows.Count];
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];

                translations[i] = new DBTranslationInfo((uint)r["object_id"], new DBConnectionInfo((uint)r["connection_id"], (ConnectionTypes)(byte)r["type"], (ProtocolTypes)(byte)r["protocol"], (byte)r["protocol_version"], null));

            }

            return translations;
        }

        #endregion
        #region DBMacroscopTranslationInfo
        /// <summary>
        /// Upsert of the per-object workplace config. On a key collision every column except
        /// object_id is overwritten. A null ProfileID is stored as '' through Param.
        /// </summary>
        public bool AddOrChangeMacroscopRetranslationConfig(DBMacroscopTranslationInfo config)
        {
            return Exec("INSERT INTO `macroscop_translations`(`object_id`, `connection_id`, `workplace_id`,`duplication_workplace_id`,`reserve_workplace_id`,`profile_id`)" +
                                $"VALUE ('{config.ObjectID}','{config.ConnectionID}','{config.WorkplaceID}','{config.DuplicationWpID}','{config.ReserveWpID}',@profileId) " +
                                "ON DUPLICATE KEY UPDATE " +
                                $"`connection_id`='{config.ConnectionID}',`workplace_id`='{config.WorkplaceID}',`duplication_workplace_id`='{config.DuplicationWpID}',"+
                                $"`reserve_workplace_id`='{config.ReserveWpID}',`profile_id`=@profileId",
                        Param("@profileId", config.ProfileID)) > 0;
        }
        /// <summary>
        /// profile_id is read with ToString, so a NULL column becomes "" (DBNull.ToString) rather
        /// than throwing like a string cast would.
        /// </summary>
        public DBMacroscopTranslationInfo GetMacroscopTranslationConfig(uint objID)
        {
            var rows = Query("SELECT `object_id`, `connection_id`, `workplace_id`,`duplication_workplace_id`,`reserve_workplace_id`,`profile_id`" +
                             "FROM `macroscop_translations` " +
                             $@"WHERE `object_id` = '{objID}'").Rows;
            if (rows.Count == 0)
            {
                return null;
            }
            var r = rows[0];
            return new DBMacroscopTranslationInfo((uint)r["object_id"], (uint)r["connection_id"], (uint)r["workplace_id"],
                                                (uint)r["duplication_workplace_id"], (uint)r["reserve_workplace_id"], r["profile_id"].ToString());
        }
        #endregion
        #region DBObject

        /// <summary>
        /// The WHERE on transmitters.id makes the LEFT JOIN behave like an inner join: only objects
        /// whose transmitter row exists and has this id are returned.
        /// </summary>
        public DBObject[] GetDevices(uint transmitterID)
        {
            var rows = Query($@"SELECT
	                            `objects`.`id`, `objects`.`object_num`, `objects`.`transmitter_id`,
                                `objects`.`description`, `objects`.`type`, `objects`.`handled`
                            FROM
	                            `objects`
                            LEFT JOIN 
	                            `transmitters`
                            ON
	                            `transmitters`.`id` = `objects`.`transmitter_id`
                            WHERE
	                            `transmitters`.`id` = {transmitterID}").Rows;
            if (rows.Count == 0)
            {
                return null;
            }
            DBObject[] objs = new DBObject[rows.Count];
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];

                objs[i] = new DBObject(
                           (uint)r["id"],
                           (uint)r["object_num"],
                           (uint)r["transmitter_id"],
                           (string)r["description"],
                           (ObjectsTypes)(byte)r["type"],
                           (byte)r["handled"] > 0
                    );

            }

            return objs;
        }

        /// <summary>
        /// All objects, including any whose transmitter row no longer exists, unlike the filtered
        /// overload.
        /// </summary>
        public DBObject[] GetDevices()
        {
            var rows = Query(@"SELECT
	                            `id`, `object_num`, `transmitter_id`, 
                                `description`, `handled`, `type`
                            FROM `objects`").Rows;
            if (rows.Count == 0)
            {
                return null;
            }
            DBObject[] objs = new DBObject[rows.Count];
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];

                objs[i] = new DBObject((uint)r["id"], (uint)r["object_num"], (uint)r["transmitter_id"],
                                (string)r["description"], (ObjectsTypes)(byte)r["type"],
                           (byte)r["handled"] > 0);
            }

            return objs;
        }

        /// <summary>
        /// Single object by id, with the same column mapping as GetDevices.
        /// </summary>
        public DBObject GetDevice(uint id)
        {
            var rows = Query($@"SELECT
	                            `id`, `object_num`, `transmitter_id`, 
                                `description`, `handled`, `type`
                            FROM `objects` WHERE `id`='{id}'").Rows;
            if (rows.Count == 0)
            {
                return null;
            }
            var r = rows[0];

            return new DBObject((uint)r["id"], (uint)r["object_num"], (uint)r["transmitter_id"],
                            (string)r["description"], (ObjectsTypes)(byte)r["type"],
                (byte)r["handled"] > 0);



        }

        /// <summary>
        /// On success the generated id is written back into val.ID so the caller's object matches
        /// the row. On id 0 it returns false and leaves val.ID untouched.
        /// </summary>
        public bool AddDevice(DBObject val)
        {
            uint id = ExecAndGetId($@"INSERT INTO 
                                `objects`(`object_num`, `transmitter_id`, `description`, `handled`, `type`) 
                           VALUE('{val.Number}','{val.TransmitterID}',@description,'{(val.Handled ? 1 : 0)}','{(byte)val.Type}')",
                           Param("@description", val.Description));
            if (id == 0) { return false; }
            val.ID = id;
            return true;
        }

        /// <summary>
        /// Overwrites every column of the row with id val.ID, so val must be fully populated, not
        /// just the changed fields.
        /// </summary>
        public bool ChangeDevice(DBObject val)
        {
            return Exec(
                     $@"UPDATE `objects` SET `object_num`='{val.Number}',`transmitter_id`='{val.TransmitterID}',`description`=@description,"
                     + $"`handled`='{(val.Handled ? 1 : 0)}',`type`='{(byte)val.Type}' WHERE `id`='{val.ID}'",
                     Param("@description", val.Description)) > 0;
        }

        /// <summary>
        /// Also deletes the object's translation configs. The LEFT JOIN lets the object go when it
        /// has none.
        /// </summary>
        public bool DeleteDevice(uint id)
        {
            return Exec($@"DELETE `objects` ,`translations_configurations`
                            FROM `objects`
                            LEFT JOIN `translations_configurations`
                            ON `objects`.`id` = `translations_configurations`.`object_id`
                            WHERE `objects`.`id` = '{id}'") > 0;
        }

        #endregion

        #region DBEventGroup

        /// <summary>
        /// Maps every event group to a DBEventGroup; id and name must be non-NULL.
        /// </summary>
        public DBEventGroup[] GetEventsGroups()
        {
            DataRowCollection eventsGroupRows = Query("SELECT `id`,`name` FROM `events_groups`").Rows;
            if (eventsGroupRows.Count == 0) { return null; }
            DBEventGroup[] eventsGroups = new DBEventGroup[eventsGroupRows.Count];
            for (int i = 0; i < eventsGroupRows.Count; i++)
            {
                var r = eventsGroupRows[i];
                eventsGroups[i] = new DBEventGroup((uint)r["id"], (string)r["name"]);
            }
            return eventsGroups;
        }
        #endregion
        #region DBEventDescription

        /// <summary>
        /// groups_id is kept as a raw string here and passed to DBEventDescription unparsed.
        /// </summary>
        public DBEventDescription[] GetEventsInfo()
        {
            DataRowCollection eventsInfoRows = Query(@"SELECT `id`, `protocol_number`, `code`, `attribute`, `description`,
                                `color`, `groups_id`
                            FROM `events_descriptions`").Rows;
            if (eventsInfoRows.Count == 0) { return null; }
            DBEventDescription[] eventsInfo = new DBEventDescription[eventsInfoRows.Count];
            for (int i = 0; i < eventsInfoRows.Count; i++)
            {
                var r = eventsInfoRows[i];

                eventsInfo[i] = new DBEventDescription((uint)r["id"], (ProtocolTypes)(byte)r["protocol_number"],
                                                            (uint)r["code"], (uint)r["attribute"],
                                                            (string)r["description"], (string)r["color"], (string)r["groups_id"]);
            }
            return eventsInfo;
        }

        public DBEventDescription GetEventInfo(uint id)
        {
            var rows = Query($@"SELECT `id`, `protocol_number`, `code`, `attribute`, `description`,
                                `color`, `groups_id`
                            FROM `events_descriptions` WHERE `id`='{id}'").Rows;
            if (rows.Count == 0)
            {
                return null;
            }
            var r = rows[0];
            return new DBEventDescription((uint)r["id"], (ProtocolTypes)(byte)r["protocol_number"],
                                              (uint)r["code"], (uint)r["attribute"],
                                              (string)r["description"], (string)r["color"], (string)r["groups_id"]);
        }

        /// <summary>
        /// The generated id is copied into val.ID only when it is non-zero, and that case alone
        /// returns true.
        /// </summary>
        public bool AddEventInfo(DBEventDescription val)
        {
            uint id = ExecAndGetId($@"INSERT INTO `events_descriptions`(`protocol_number`,`code`,`attribute`,`description`,`color`,`groups_id`)
                            VALUE ('{(byte)val.Protocol}','{val.Code}','{val.Attribute}',@description,@color,@groupsId)",
                            Param("@description", val.Description), Param("@color", val.Color), Param("@groupsId", val.GroupsIDStr));
            if (id > 0)
            {
                val.ID = id;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The row is chosen by the id argument; newDesc.ID is not read, so a description can be
        /// written over another id.
        /// </summary>
        public bool ChangeEventInfo(uint id, DBEventDescription newDesc)
        {
            return Exec($@"UPDATE `events_descriptions` 
                            SET `protocol_number`='{(byte)newDesc.Protocol}',`code`='{newDesc.Code}',`attribute`='{newDesc.Attribute}',
                                `description`=@description,`color`=@color,`groups_id`=@groupsId
                            WHERE `id`='{id}'",
                        Param("@description", newDesc.Description), Param("@color", newDesc.Color), Param("@groupsId", newDesc.GroupsIDStr)) > 0;
        }

        /// <summary>
        /// Hard delete; false when the id does not exist.
        /// </summary>
        public bool DeleteEventInfo(uint id)
        {
            return Exec($"DELETE FROM `events_descriptions` WHERE `id`='{id}'") > 0;
        }
        #endregion

        #region DBConnections

        /// <summary>
        /// TypeNameHandling.Objects writes a $type entry for each object, so
        /// DeserializeObject&lt;IProtocolSettings&gt; can build the concrete settings class behind
        /// the interface. Simple assembly format leaves out the assembly version.
        /// SetConnectionConfig writes with these settings and both readers read with them, so the
        /// three must stay in step.
        /// </summary>
        private static JsonSerializerSettings JsonSettings { get; set; } = new JsonSerializerSettings()
        {
            TypeNameHandling = TypeNameHandling.Objects,
            TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple
        };

        /// <summary>
        /// Only enabled connections are read, each joined to its params row. The (string) cast
        /// needs that row to exist; AddConnection creates it through SetConnectionConfig.
        /// </summary>
        public DBConnectionInfo[] GetConnections()
        {
            var rows = Query(@"SELECT 
                            `connections`.`id`,`type`,`protocol`, `protocol_version`, `connections_params`.`params`
                        FROM 
                            `connections`
                        LEFT JOIN `connections_params`
                            ON `connections_params`.`connection_id` = `connections`.`id`
                        WHERE `connections`.`enabled`='1'").Rows;
            if (rows.Count == 0)
            {
                return null;
            }
            DBConnectionInfo[] conns = new DBConnectionInfo[rows.Count];
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                IProtocolSettings protSettings = JsonConvert.DeserializeObject<IProtocolSettings>((string)r["params"], JsonSettings);

                conns[i] = new DBConnectionInfo((uint)r["id"],
                    (ConnectionTypes)(byte)r["type"],
                    (ProtocolTypes)(byte)r["protocol"],
                    (byte)r["protocol_version"],
                    protSettings
                );

            }
            return conns;
        }

        /// <summary>
        /// A disabled connection is filtered out by the WHERE, so it returns null just as an
        /// unknown id does.
        /// </summary>
        public DBConnectionInfo GetConnectionInfo(uint id)
        {
            var rows = Query($@"SELECT 
                            `connections`.`id`,`type`,`protocol`, `protocol_version`, `connections_params`.`params`
                        FROM 
                            `connections`
                        LEFT JOIN `connections_params`
                            ON `connections_params`.`connection_id` = `connections`.`id`
                        WHERE `connections`.`enabled`='1' AND `connections`.`id`='{id}'").Rows;
            if (rows.Count == 0)
            {
                return null;
            }
            var r = rows[0];

            IProtocolSettings protSettings = JsonConvert.DeserializeObject<IProtocolSettings>((string)r["params"], JsonSettings);

            return new DBConnectionInfo((uint)r["id"],
                (ConnectionTypes)(byte)r["type"],
                (ProtocolTypes)(byte)r["protocol"],
                (byte)r["protocol_version"],
                protSettings
            );


        }

        /// <summary>
        /// Two steps: insert the connection row to get its id, then store the settings under that
        /// id. On id 0 it returns null before writing any settings. The same val instance is
        /// returned with its ID filled in.
        /// </summary>
        public DBConnectionInfo AddConnection(DBConnectionInfo val)
        {
            uint id = ExecAndGetId($@"INSERT INTO `connections`(`type`,`protocol`,`protocol_version`)
                                                     VALUE ('{(byte)val.Type}','{(byte)val.Protocol}','{val.ProtocolVersion}')");
            if (id == 0) { return null; }
            val.ID = id;
            SetConnectionConfig(val.ID, val.Settings);
            return val;
        }

        /// <summary>
        /// Soft delete: the connections row stays and is only marked enabled = '0', which hides it
        /// from GetConnections, GetConnectionInfo and GetRetranslationsConfig. The two config
        /// deletes then run whatever the update returned. The result reflects only the update.
        /// </summary>
        public bool DeleteConnection(uint id)
        {
            bool success = Exec($@"UPDATE `connections`
                            SET `enabled`='0'
                            WHERE `connections`.`id` = '{id}'") > 0;
            Exec($@"DELETE FROM `translations_configurations` WHERE `connection_id`='{id}'");
            Exec($@"DELETE FROM `macroscop_translations` WHERE `connection_id`='{id}'");
            return success;
        }

        /// <summary>
        /// Serialises the settings with JsonSettings (including type names) and upserts them. A
        /// second call for the same connection replaces the stored JSON.
        /// </summary>
        public bool SetConnectionConfig(uint id, IProtocolSettings val)
        {
            string settings = JsonConvert.SerializeObject(val, JsonSettings);

            return Exec($@"INSERT INTO 
                                `connections_params`(`connection_id`,`params`) 
                            VALUE ('{id}', @settings)
                            ON DUPLICATE KEY UPDATE
                                `params` = @settings",
                        Param("@settings", settings)) > 0;
        }

        #endregion

        #region DBUser
        /// <summary>
        /// Login and password are matched through bound parameters. Exactly one matching row is
        /// required, so zero matches and duplicate rows both give null. On success it fills ID and
        /// Permissions into the passed object and returns that same instance.
        /// </summary>
        public DBUserInfo AuthUser(DBUserInfo val)
        {
            var row = Query(@"SELECT `id`,`permissions` FROM `users` 
                                WHERE `login`=@login AND `password`=@password",
                            Param("@login", val.Login), Param("@password", val.Password)).Rows;
            if (row.Count != 1) { return null; }
            val.ID = (uint)row[0]["id"];
            val.Permissions = new UserPermissions((string)row[0]["permissions"]);
            return val;
        }

        /// <summary>
        /// Lists every user's id, login and permissions; the password column is not read.
        /// </summary>
        public DBUserInfo[] GetUsersInfo()
        {
            DataRowCollection usersInfoRow = Query("SELECT `id`,`login`,`permissions` FROM `users`").Rows;
            if (usersInfoRow.Count == 0) { return null; }
            DBUserInfo[] info = new DBUserInfo[usersInfoRow.Count];
            for (int i = 0; i < usersInfoRow.Count; i++)
            {
                var row = usersInfoRow[i];
                info[i] = new DBUserInfo((uint)row["id"], (string)row["login"], (string)row["permissions"]);
            }
            return info;
        }

        /// <summary>
        /// Sets the password for the given login; false when no user has that login.
        /// </summary>
        public bool SetUserPassword(string login, string newpass)
        {
            return Exec("UPDATE `users` SET `password`=@password WHERE `login`=@login",
                        Param("@password", newpass), Param("@login", login)) > 0;
        }

        /// <summary>
        /// Permissions are stored as their ToString form. A null Permissions becomes '' through the
        /// ?. and Param's null handling.
        /// </summary>
        public bool AddUser(DBUserInfo val)
        {
            return Exec("INSERT INTO `users`(`login`,`password`,`permissions`) VALUE (@login,@password,@permissions)",
                        Param("@login", val.Login), Param("@password", val.Password), Param("@permissions", val.Permissions?.ToString())) > 0;
        }

        /// <summary>
        /// Replaces the permissions string of the user with this login as given, without parsing
        /// it.
        /// </summary>
        public bool ChangeUserInfo(string login, string permissions)
        {
            return Exec("UPDATE `users` SET `permissions`=@permissions WHERE `login`=@login",
                        Param("@permissions", permissions), Param("@login", login)) > 0;
        }

        /// <summary>
        /// Deletes by login; false when no user has it.
        /// </summary>
        public bool DeleteUser(string login)
        {
            return Exec("DELETE FROM `users` WHERE `login`=@login", Param("@login", login)) > 0;
        }

        #endregion
    }
}

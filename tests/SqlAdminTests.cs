/*
 * Exercises the SQL admin API against the fleet database of a fresh test server: an admin client
 * signs in and registers one device, "pc-1". The test then checks the schema listing, a single
 * table's detail, ad hoc queries, backup and optimize, in that order. The device must be
 * registered before the schema is read, because the expected devices row count is 1.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace WelneLia.Enterprise.Tests;

public class SqlAdminTests
{
    [Fact]
    public async Task SchemaDetailQueriesBackupAndOptimizeWorkOnTheFleetDatabase()
    {
        await using var server = await TestServer.StartAsync();
        var admin = await server.SignInAsync();
        await server.RegisterAsync("pc-1");

        var schema = await admin.GetFromJsonAsync<JsonElement>("/api/sqladmin/schema");
        // Maps each table name to its row count; ToDictionary throws if the schema lists a name
        // twice.
        var tables = schema.GetProperty("tables").EnumerateArray().ToDictionary(t => t.GetProperty("name").GetString()!, t => t.GetProperty("rowCount").GetInt64());
        Assert.Equal("Sqlite", schema.GetProperty("provider").GetString());
        Assert.Equal(1, tables["devices"]);
        Assert.Contains("alert_states", tables.Keys);

        var detail = await admin.GetFromJsonAsync<JsonElement>("/api/sqladmin/tables/devices");
        // Single fails unless the devices table has exactly one primary-key column.
        var key = detail.GetProperty("columns").EnumerateArray().Single(c => c.GetProperty("primaryKey").GetBoolean());
        Assert.Equal("device_id", key.GetProperty("name").GetString());
        Assert.Equal("pc-1", detail.GetProperty("sampleRows")[0].GetProperty("device_id").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/sqladmin/tables/nope")).StatusCode);

        // Asserts HTTP 200 even for SQL that fails, since such errors come back in the body's ok
        // and error fields, as the bad query below checks.
        async Task<JsonElement> Query(string sql)
        {
            var response = await admin.PostAsJsonAsync("/api/sqladmin/query", new { sql });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return await response.Content.ReadFromJsonAsync<JsonElement>();
        }

        var read = await Query("SELECT device_id, display_name FROM devices");
        Assert.Equal("pc-1", read.GetProperty("rows")[0][0].GetString());
        // With no WHERE clause every row is updated, so the one registered device gives
        // affectedRows 1.
        Assert.Equal(1, (await Query("UPDATE devices SET site = 'Berlin'")).GetProperty("affectedRows").GetInt32());
        var bad = await Query("SELECT * FROM nope");
        Assert.False(bad.GetProperty("ok").GetBoolean());
        Assert.Contains("nope", bad.GetProperty("error").GetString());

        // The returned filePath must be readable from the test process for the File.Exists check
        // to pass.
        var backup = await (await admin.PostAsync("/api/sqladmin/backup", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(File.Exists(backup.GetProperty("filePath").GetString()));
        Assert.True((await admin.PostAsync("/api/sqladmin/optimize", null)).IsSuccessStatusCode);
    }
}

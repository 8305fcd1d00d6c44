// Drives the DbPatrol form as the program builds it. Needs MariaDB and PostgreSQL with the login patrol/patrol,
// stubs/TdsServer on 1433 and 1521, and a display: tests/run.sh starts them all.
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
#pragma warning disable xUnit1026

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test opens a new DbPatrol form by reflection and works it through its private fields, so a
/// renamed field fails only at run time.
/// </summary>
public class DbPatrolTests {
    // 类型, its default port, 库/SID, what ① shows of the server, a database ③ lists
    public static readonly object[][] Types = {
        new object[] { 0, "3306", "", "MariaDB", "information_schema" },
        new object[] { 1, "5432", "postgres", "PostgreSQL", "postgres" },
        new object[] { 2, "1433", "", "DBPatrol TDS stand-in", "master" },
        new object[] { 3, "1521", "", "DBPatrol TDS stand-in", "ORCL" },
    };

    // the columns of presets ① to ⑦, by 类型
    static readonly string[][] Columns = {
        new[] { "version host", "Variable_name Value", "db size_mb", "Id User Host db Command Time State Info Progress",
            "trx_id trx_state trx_started thread_id", "db tbl mb", "Variable_name Value" },
        new[] { "version", "active_connections", "db size", "pid user state query_start query",
            "pid xact_age query", "schemaname relname size", "name setting" },
        new[] { "version", "connections", "db size_mb", "session_id login_name status host_name",
            "session_id open_transaction_count", "tbl kb", "server version" },
        new[] { "banner", "active", "tblsp size_mb", "sid serial# USER status program",
            "sid serial# status start_time", "owner tbl mb", "name value" },
    };

    /// <summary>
    /// A field name that does not exist makes GetField return null and the call throw
    /// NullReferenceException, and a wrong T throws InvalidCastException.
    /// </summary>
    static T Get<T>(Form f, string field) {
        return (T)f.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
    }

    static Form Open(int type, string db) {
        // Loads the class DbPatrol from the assembly DbPatrol by name; Show makes the buttons
        // visible, which PerformClick needs before it raises Click.
        var f = (Form)Activator.CreateInstance(Type.GetType("DbPatrol, DbPatrol"));
        f.Show();
        // The type is set first so the form can put in that type's default port, which Open then
        // leaves as it is.
        Get<ComboBox>(f, "typeBox").SelectedIndex = type;
        Get<TextBox>(f, "userBox").Text = "patrol";
        Get<TextBox>(f, "passBox").Text = "patrol";
        Get<TextBox>(f, "dbBox").Text = db;
        return f;
    }

    static DataTable Click(Form f, string button) {
        // PerformClick raises Click synchronously, so the grid is read after the handler returns;
        // its DataSource is null when the form has cleared it.
        Get<Button>(f, button).PerformClick();
        return (DataTable)Get<DataGridView>(f, "grid").DataSource;
    }

    static string Status(Form f) { return Get<Label>(f, "status").Text; }

    [Fact]
    public void MainWindowOpens() {
        using (Form f = Open(0, "")) {
            Assert.Equal("DBPatrol · 示例工作室出品", f.Text);
            Assert.StartsWith("就绪", Status(f));
            Assert.Equal(7, Get<ComboBox>(f, "presetBox").Items.Count);
            Assert.Equal(new[] { "执行巡检", "测试连接", "导出CSV" }, new[] { "runBtn", "connBtn", "exportBtn" }.Select(b => Get<Button>(f, b).Text));
        }
    }

    [Theory, MemberData(nameof(Types))]
    public void TypeSetsDefaultPort(int type, string port, string db, string version, string database) {
        // Opens on the next type round the four (3 wraps to 0), so selecting type is a real change
        // and raises SelectedIndexChanged, which setting the same index would not.
        using (Form f = Open((type + 1) % 4, db)) {
            Get<ComboBox>(f, "typeBox").SelectedIndex = type;
            Assert.Equal(port, Get<TextBox>(f, "portBox").Text);
        }
    }

    [Theory, MemberData(nameof(Types))]
    public void EveryPresetCompletesWithItsColumns(int type, string port, string db, string version, string database) {
        using (Form f = Open(type, db)) {
            var presets = Get<ComboBox>(f, "presetBox");
            for (int i = 0; i < 7; i++) {
                presets.SelectedIndex = i;
                DataTable dt = Click(f, "runBtn");
                Assert.Equal(presets.SelectedItem + " 完成，返回 " + dt.Rows.Count + " 行。", Status(f));
                Assert.Equal(Columns[type][i], string.Join(" ", dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
                // cells flattens every row in order, so cells[0] is the first row's first value
                // and preset ① must return a row; ③ must list the expected database, and ④ the
                // test's own login patrol.
                var cells = dt.Rows.Cast<DataRow>().SelectMany(r => r.ItemArray).Select(v => v.ToString()).ToList();
                if (i == 0) Assert.Contains(version, cells[0]);
                if (i == 2) Assert.Contains(database, cells);
                if (i == 3) Assert.Contains("patrol", cells);
            }
        }
    }

    [Theory, MemberData(nameof(Types))]
    public void TestConnectionShowsVersion(int type, string port, string db, string version, string database) {
        using (Form f = Open(type, db)) {
            DataTable dt = Click(f, "connBtn");
            Assert.Equal("测试连接 完成，返回 1 行。", Status(f));
            Assert.Contains(version, dt.Rows[0][0].ToString());
        }
    }

    [Fact]
    public void OracleConnectsToTheSidTypedIn() {
        // TdsServer answers preset ③ with the database of each session it holds, so XE shows only
        // if the typed SID reached it as the database name through the stub driver.
        using (Form f = Open(3, "XE")) {
            Get<ComboBox>(f, "presetBox").SelectedIndex = 2;
            Assert.Contains("XE", Click(f, "runBtn").Rows.Cast<DataRow>().Select(r => r[0]));
        }
    }

    [Theory]
    [InlineData(0, "", "passBox", "wrong", "Access denied for user 'patrol'")]
    [InlineData(1, "postgres", "passBox", "wrong", "password authentication failed for user \"patrol\"")]
    [InlineData(2, "", "portBox", "1", "")]
    [InlineData(3, "", "portBox", "1", "")]
    public void FailingRunShowsErrorAndEmptiesGrid(int type, string db, string field, string value, string message) {
        using (Form f = Open(type, db)) {
            // The first run must fill the grid, so the null after the second run comes from the
            // failure; SQL Server and Oracle fail through port 1 because TdsServer checks no
            // password, and their empty message matches any status.
            Assert.NotNull(Click(f, "runBtn"));
            Get<TextBox>(f, field).Text = value;
            Assert.Null(Click(f, "runBtn"));
            Assert.StartsWith("出错：", Status(f));
            Assert.Contains(message, Status(f));
            Assert.Empty(Get<DataGridView>(f, "grid").Rows.Cast<DataGridViewRow>());
        }
    }

    [Fact]
    public void ExportWritesHeaderAndOneLinePerRow() {
        // A file left by an earlier run is deleted first, so it cannot pass the line-count checks.
        string path = Path.Combine(Path.GetTempPath(), "dbpatrol-test.csv");
        File.Delete(path);
        using (Form f = Open(0, ""))
        using (var timer = new Timer { Interval = 1000 }) {
            // With no run yet there is nothing to export, so no save dialog opens, and the timer
            // has not started.
            Click(f, "exportBtn");
            Assert.Equal("无数据可导出", Status(f));
            Get<ComboBox>(f, "presetBox").SelectedIndex = 6;
            DataTable dt = Click(f, "runBtn");
            // types the path into the dialog's file name box and presses its Save button
            timer.Tick += (s, e) => {
                timer.Stop();
                Form dialog = Application.OpenForms.Cast<Form>().Last();
                dialog.ActiveControl.Text = path;
                dialog.AcceptButton.PerformClick();
            };
            // The Windows Forms timer ticks on the UI thread, which the save dialog keeps pumping,
            // so the tick can fire while the click handler still has the dialog open.
            timer.Start();
            Click(f, "exportBtn");
            Assert.Equal("已导出 " + path, Status(f));
            string[] lines = File.ReadAllLines(path);
            // Each value is followed by a comma, the last one too, so the header ends with ','.
            Assert.Equal("Variable_name,Value,", lines[0]);
            Assert.Equal(dt.Rows.Count + 1, lines.Length);
            // A comma inside a value is written as a space; lines[1], after the header, holds the
            // grid's first row.
            Assert.Equal(dt.Rows[0][0] + "," + dt.Rows[0][1].ToString().Replace(",", " ") + ",", lines[1]);
        }
    }
}

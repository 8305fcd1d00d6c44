/*
 * Provides a Windows Forms window that connects to a MySQL, PostgreSQL, SQL Server or Oracle
 * server and runs one of seven fixed inspection queries. It shows the result in a grid and can
 * save that result as CSV. The selected index of the type combo box drives everything: it picks
 * the default port, the connection string keys, the SQL text for each preset, and the provider's
 * connection and adapter classes. All four of those index switches must therefore stay in the same
 * order as the combo box items. A button click builds a connection string from the text boxes,
 * opens a fresh connection, fills a DataTable and binds it to the grid, and export reads back
 * whatever the grid currently shows.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using Npgsql;
using Oracle.ManagedDataAccess.Client;

static class Program {
    /// <summary>
    /// Windows Forms and its common dialogs, such as the save dialog used by Export, need a
    /// single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    static void Main() {
        // Visual styles and the text rendering default must be set before any control is created,
        // which is why both calls come before the form is constructed.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new DbPatrol());
    }
}

class DbPatrol : Form {
    /// <summary>
    /// The item order of typeBox (0 MySQL, 1 PostgreSQL, 2 SQL Server, 3 Oracle) is the index that
    /// every provider switch below tests, and any other index falls through to Oracle.
    /// </summary>
    ComboBox typeBox;
    TextBox hostBox, portBox, userBox, passBox, dbBox;
    ComboBox presetBox;
    Button runBtn, connBtn, exportBtn;
    Label status;
    DataGridView grid;

    public DbPatrol() {
        Text = "DBPatrol · 示例工作室出品";
        Width = 950; Height = 640;

        var headerLabel = new Label { Text = "示例工作室 · ExampleTeam 出品",
            ForeColor = Color.FromArgb(0x14,0x64,0xC0),
            Font = new Font("Microsoft YaHei", 12, FontStyle.Bold),
            AutoSize = true, Location = new Point(12, 10) };
        var subtitleLabel = new Label { Text = "数据库巡检工具（MySQL / PostgreSQL / SQL Server / Oracle，内置驱动、离线可用）",
            ForeColor = Color.Gray, AutoSize = true, Location = new Point(260, 16) };
        Controls.Add(headerLabel); Controls.Add(subtitleLabel);

        // connection row
        typeBox = new ComboBox { Location = new Point(85, 44), Width = 130, DropDownStyle = ComboBoxStyle.DropDownList };
        typeBox.Items.AddRange(new object[] { "MySQL", "PostgreSQL", "SQL Server", "Oracle" });
        typeBox.SelectedIndex = 0;
        // Changing the type replaces whatever port the user typed with that type's default.
        typeBox.SelectedIndexChanged += (s, e) => SetDefPort();
        var typeLabel = new Label { Text = "类型:", AutoSize = true, Location = new Point(12, 48) };
        var hostLabel = new Label { Text = "主机:", AutoSize = true, Location = new Point(228, 48) };
        hostBox = new TextBox { Location = new Point(270, 44), Width = 150, Text = "127.0.0.1" };
        var portLabel = new Label { Text = "端口:", AutoSize = true, Location = new Point(430, 48) };
        portBox = new TextBox { Location = new Point(472, 44), Width = 55, Text = "3306" };
        var userLabel = new Label { Text = "用户:", AutoSize = true, Location = new Point(540, 48) };
        userBox = new TextBox { Location = new Point(582, 44), Width = 90, Text = "sys" };
        var passLabel = new Label { Text = "密码:", AutoSize = true, Location = new Point(682, 48) };
        passBox = new TextBox { Location = new Point(724, 44), Width = 90, UseSystemPasswordChar = true };
        var dbLabel = new Label { Text = "库/SID:", AutoSize = true, Location = new Point(820, 48) };
        // Left empty, this box makes ConnString pass an empty Database value for the first three
        // types and substitute the service name ORCL for Oracle.
        dbBox = new TextBox { Location = new Point(872, 44), Width = 60, Text = "" };

        Controls.AddRange(new Control[] { typeBox, typeLabel, hostLabel, hostBox, portLabel, portBox, userLabel, userBox, passLabel, passBox, dbLabel, dbBox });

        // preset row
        presetBox = new ComboBox { Location = new Point(12, 92), Width = 240, DropDownStyle = ComboBoxStyle.DropDownList };
        // These labels double as lookup keys, because GetPresetSql compares them by exact string.
        // Editing a label here without editing its comparison silently falls back to the version
        // query.
        presetBox.Items.AddRange(new object[] {
            "① 测试连接 + 版本",
            "② 活跃连接数",
            "③ 数据库大小",
            "④ 会话/进程列表",
            "⑤ 长事务",
            "⑥ 数据表大小 Top20",
            "⑦ 关键状态参数"});
        presetBox.SelectedIndex = 0;

        runBtn = new Button { Text = "执行巡检", Location = new Point(266, 88), Width = 110, Height = 32 };
        runBtn.Click += Run;
        connBtn = new Button { Text = "测试连接", Location = new Point(386, 88), Width = 100, Height = 32 };
        // The test button passes the short key, which GetPresetSql handles the same way as the
        // first preset.
        connBtn.Click += (s, e) => RunQuery(GetPresetSql("测试连接"), "测试连接");
        exportBtn = new Button { Text = "导出CSV", Location = new Point(496, 88), Width = 90, Height = 32 };
        exportBtn.Click += (s, e) => Export();

        Controls.AddRange(new Control[] { presetBox, runBtn, connBtn, exportBtn });

        status = new Label { Text = "就绪：选择数据库类型，填连接信息，点「执行巡检」或选预设项运行。",
            AutoSize = true, Location = new Point(12, 132), ForeColor = Color.Gray };
        Controls.Add(status);

        // With AllowUserToAddRows off, the grid has no trailing blank editing row, so Export
        // writes only fetched rows.
        grid = new DataGridView { Location = new Point(12, 160), Size = new Size(920, 430),
            ReadOnly = true, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells };
        Controls.Add(grid);
    }

    void SetDefPort() {
        // The array is indexed by SelectedIndex, so its order must match the typeBox items.
        string[] p = { "3306", "5432", "1433", "1521" };
        portBox.Text = p[typeBox.SelectedIndex];
    }

    /// <summary>
    /// Each provider spells its keywords differently, so one branch per type picks the key names.
    /// Every branch sets an 8-second connect timeout.
    /// </summary>
    string ConnString() {
        int t = typeBox.SelectedIndex;
        if (t == 0) return BuildConn("Server", hostBox.Text, "Port", portBox.Text, "Uid", userBox.Text,
            "Pwd", passBox.Text, "Database", dbBox.Text, "Connection Timeout", "8");
        if (t == 1) return BuildConn("Host", hostBox.Text, "Port", portBox.Text, "Username", userBox.Text,
            "Password", passBox.Text, "Database", dbBox.Text, "Timeout", "8");
        if (t == 2) return BuildConn("Server", hostBox.Text + "," + portBox.Text, "Database", dbBox.Text,
            "User Id", userBox.Text, "Password", passBox.Text, "Connect Timeout", "8");
        return BuildConn("Data Source", hostBox.Text + ":" + portBox.Text + "/" + (dbBox.Text == "" ? "ORCL" : dbBox.Text),
            "User Id", userBox.Text, "Password", passBox.Text, "Connection Timeout", "8");
    }

    /// <summary>
    /// Takes alternating key and value strings, so the count must be even, or pairs[x + 1] throws
    /// on the last key. DbConnectionStringBuilder quotes values containing separators such as
    /// semicolons, so a password with a semicolon cannot split into an extra keyword.
    /// </summary>
    static string BuildConn(params string[] pairs) {
        var b = new DbConnectionStringBuilder();
        for (int x = 0; x < pairs.Length; x += 2) b[pairs[x]] = pairs[x + 1];
        return b.ConnectionString;
    }

    /// <summary>
    /// Returns the SQL for a preset label and the current type. An unmatched label falls through to
    /// a plain version query.
    /// </summary>
    string GetPresetSql(string p) {
        int t = typeBox.SelectedIndex;
        if (p == "测试连接" || p == "① 测试连接 + 版本") {
            if (t == 0) return "SELECT VERSION() AS version, @@hostname AS host";
            if (t == 1) return "SELECT version()";
            if (t == 2) return "SELECT @@VERSION AS version";
            return "SELECT banner FROM v$version WHERE rownum=1";
        }
        if (p == "② 活跃连接数") {
            if (t == 0) return "SHOW STATUS LIKE 'Threads_connected'";
            if (t == 1) return "SELECT count(*) AS active_connections FROM pg_stat_activity";
            if (t == 2) return "SELECT COUNT(*) AS connections FROM sys.dm_exec_connections";
            return "SELECT COUNT(*) AS active FROM v$session WHERE status='ACTIVE'";
        }
        if (p == "③ 数据库大小") {
            // Byte counts are divided by 1024 twice, so 5242880 bytes shows as 5.0 in size_mb.
            if (t == 0) return "SELECT table_schema AS db, ROUND(SUM(data_length+index_length)/1024/1024,1) AS size_mb FROM information_schema.tables GROUP BY table_schema ORDER BY size_mb DESC";
            if (t == 1) return "SELECT datname AS db, pg_size_pretty(pg_database_size(datname)) AS size FROM pg_database ORDER BY pg_database_size(datname) DESC";
            // The size column counts 8 KB pages, so 1280 pages times 8 divided by 1024 gives 10
            // MB. The bigint casts keep the sum from overflowing int on large files.
            if (t == 2) return "SELECT DB_NAME(database_id) AS db, CAST(SUM(CAST(size AS bigint))*8/1024 AS varchar) AS size_mb FROM sys.master_files GROUP BY database_id ORDER BY SUM(CAST(size AS bigint)) DESC";
            return "SELECT tablespace_name AS tblsp, ROUND(SUM(bytes)/1024/1024,1) AS size_mb FROM dba_data_files GROUP BY tablespace_name ORDER BY size_mb DESC";
        }
        if (p == "④ 会话/进程列表") {
            if (t == 0) return "SHOW PROCESSLIST";
            if (t == 1) return "SELECT pid, usename AS user, state, query_start, LEFT(query,80) AS query FROM pg_stat_activity ORDER BY query_start";
            if (t == 2) return "SELECT session_id, login_name, status, host_name FROM sys.dm_exec_sessions ORDER BY session_id";
            return "SELECT sid, serial#, username AS \"USER\", status, program FROM v$session ORDER BY sid";
        }
        if (p == "⑤ 长事务") {
            if (t == 0) return "SELECT trx_id, trx_state, trx_started, trx_mysql_thread_id AS thread_id FROM information_schema.innodb_trx ORDER BY trx_started";
            if (t == 1) return "SELECT pid, now()-xact_start AS xact_age, LEFT(query,80) AS query FROM pg_stat_activity WHERE xact_start IS NOT NULL AND state <> 'idle' ORDER BY xact_start";
            if (t == 2) return "SELECT session_id, open_transaction_count FROM sys.dm_exec_sessions WHERE open_transaction_count > 0";
            return "SELECT s.sid, s.serial#, s.status, t.start_time FROM v$transaction t, v$session s WHERE t.addr = s.taddr";
        }
        if (p == "⑥ 数据表大小 Top20") {
            if (t == 0) return "SELECT table_schema AS db, table_name AS tbl, ROUND((data_length+index_length)/1024/1024,1) AS mb FROM information_schema.tables ORDER BY (data_length+index_length) DESC LIMIT 20";
            if (t == 1) return "SELECT schemaname, relname, pg_size_pretty(pg_total_relation_size(relid)) AS size FROM pg_stat_user_tables ORDER BY pg_total_relation_size(relid) DESC LIMIT 20";
            if (t == 2) return "SELECT TOP 20 t.name AS tbl, SUM(p.reserved_page_count)*8 AS kb FROM sys.tables t JOIN sys.dm_db_partition_stats p ON t.object_id=p.object_id GROUP BY t.name ORDER BY SUM(p.reserved_page_count) DESC";
            // The ordering happens in the inner query because Oracle assigns ROWNUM before ORDER
            // BY at the same level, so filtering outside gives the 20 largest tables rather than
            // 20 arbitrary ones.
            return "SELECT owner, segment_name AS tbl, ROUND(bytes/1024/1024,1) AS mb FROM (SELECT owner, segment_name, bytes FROM dba_segments WHERE segment_type='TABLE' ORDER BY bytes DESC) WHERE ROWNUM<=20";
        }
        if (p == "⑦ 关键状态参数") {
            if (t == 0) return "SHOW GLOBAL STATUS";
            if (t == 1) return "SELECT name, setting FROM pg_settings WHERE name IN ('max_connections','shared_buffers','work_mem')";
            if (t == 2) return "SELECT @@servername AS server, @@version AS version";
            return "SELECT name, value FROM v$parameter WHERE name IN ('sga_max_size','pga_aggregate_target','processes')";
        }
        if (t == 0) return "SELECT VERSION() AS version";
        if (t == 1) return "SELECT version()";
        if (t == 2) return "SELECT @@VERSION AS version";
        return "SELECT banner FROM v$version WHERE rownum=1";
    }

    void Run(object sender, EventArgs e) {
        // SelectedItem is never null here, because the constructor selects index 0 and the list is
        // drop-down only.
        RunQuery(GetPresetSql(presetBox.SelectedItem.ToString()), presetBox.SelectedItem.ToString());
    }

    void RunQuery(string sql, string label) {
        // Clearing the grid first means a failed query leaves it empty, so Export then reports
        // that there is no data instead of saving stale rows.
        grid.DataSource = null;
        status.Text = "执行中: " + label + " ...";
        // The query runs synchronously on the UI thread, so the window waits for up to the
        // 8-second connect timeout plus the 20-second command timeout. Any exception only ends up
        // as text in the status label.
        try {
            DataTable dt = Execute(sql);
            grid.DataSource = dt;
            status.Text = label + " 完成，返回 " + dt.Rows.Count + " 行。";
        } catch (Exception ex) {
            status.Text = "出错：" + ex.Message;
        }
    }

    /// <summary>
    /// Opens a new connection for every call and disposes the connection, command and adapter on
    /// return. Only the filled DataTable outlives the call.
    /// </summary>
    DataTable Execute(string sql) {
        using (DbConnection conn = CreateConn()) {
            conn.Open();
            using (DbCommand cmd = conn.CreateCommand()) {
                cmd.CommandText = sql;
                cmd.CommandTimeout = 20;
                using (DbDataAdapter da = CreateAdapter(cmd)) {
                    DataTable dt = new DataTable();
                    da.Fill(dt);
                    return dt;
                }
            }
        }
    }

    DbConnection CreateConn() {
        int t = typeBox.SelectedIndex;
        string cs = ConnString();
        // CreateConn and CreateAdapter each read SelectedIndex separately. Since both run in the
        // same UI-thread call, they see the same type.
        if (t == 0) return new MySqlConnection(cs);
        if (t == 1) return new NpgsqlConnection(cs);
        if (t == 2) return new SqlConnection(cs);
        return new OracleConnection(cs);
    }

    DbDataAdapter CreateAdapter(DbCommand cmd) {
        int t = typeBox.SelectedIndex;
        // The cast assumes the command came from the connection CreateConn built for the same
        // index, so provider and command class agree.
        if (t == 0) return new MySqlDataAdapter((MySqlCommand)cmd);
        if (t == 1) return new NpgsqlDataAdapter((NpgsqlCommand)cmd);
        if (t == 2) return new SqlDataAdapter((SqlCommand)cmd);
        return new OracleDataAdapter((OracleCommand)cmd);
    }

    void Export() {
        // DataSource is null before the first successful query and after any failed one.
        if (grid.DataSource == null) { status.Text = "无数据可导出"; return; }
        using (var dlg = new SaveFileDialog { Filter = "CSV|*.csv", FileName = "dbpatrol.csv" }) {
            if (dlg.ShowDialog() != DialogResult.OK) return;
            var sb = new StringBuilder();
            // Every header and every cell is followed by a comma, so each line ends with a
            // separator.
            foreach (DataGridViewColumn c in grid.Columns) sb.Append(c.HeaderText).Append(",");
            sb.AppendLine();
            foreach (DataGridViewRow r in grid.Rows) {
                foreach (DataGridViewCell c in r.Cells)
                    sb.Append(c.Value == null ? "" : c.Value.ToString().Replace(",", " ")).Append(",");
                sb.AppendLine();
            }
            // The result is written with Encoding.UTF8, which puts a byte-order mark at the start
            // of the file, and an existing file with the chosen name is overwritten.
            File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
            status.Text = "已导出 " + dlg.FileName;
        }
    }
}

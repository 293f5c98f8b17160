using System.Collections.Generic;
using System.IO;
using NodeNet;
using NodeNet.Database;
using Xunit;
using Assert = Xunit.Assert;

public class NodeNetSqliteTests
{
    [Fact]
    public void DatabaseDriverCreatesInsertsSelectsUpdatesUpsertsDeletesCounts()
    {
        string file = Path.Combine(Loop.TempDir(), "people.db");
        var seen = new List<string>();
        Loop.Run(() =>
        {
            DatabaseDriver db = DatabaseDriver.Connect("[sqlite]database=" + file);
            var table = new DataDictionaryTable { Name = "people" };
            table.Fields.Add("id", DataType.Int32);
            table.Fields.Add("name", DataType.Text, 40);
            table.Keys.Add(false, false, "id");
            table.Keys.Add(true, false, "name");
            db.CreateTable(table, created =>
            {
                seen.Add("create " + created.Status);
                var ins = db.GetInsertQuery();
                ins.BaseTable = "people";
                ins.Fields.SetInt32("id", 1);
                ins.Fields.SetText("name", "ann");
                ins.Execute(i1 =>
                {
                    ins.Fields.SetInt32("id", 2);
                    ins.Fields.SetText("name", "bob");
                    ins.Execute(i2 =>
                    {
                        seen.Add("insert " + i1.RowsAffected + i2.RowsAffected);
                        var sel = db.GetSelectQuery();
                        sel.BaseTable = "people";
                        sel.AddWhere("name", FilterOperation.StartsWith, "b");
                        sel.Execute(s =>
                        {
                            seen.Add("select " + s.RecordCount + " " + s.GetString(0, s.GetColumnIndex("name")));
                            var upd = db.GetUpdateQuery();
                            upd.BaseTable = "people";
                            upd.KeyFields.SetInt32("id", 2);
                            upd.Fields.SetText("name", "bo");
                            upd.Execute(u =>
                            {
                                seen.Add("update " + u.Status + " " + u.RowsAffected);
                                var ups = db.GetUpsertQuery();
                                ups.BaseTable = "people";
                                ups.KeyFields.SetInt32("id", 1);
                                ups.Fields.SetText("name", "anna");
                                ups.Execute(up1 =>
                                {
                                    ups.KeyFields.SetInt32("id", 3);
                                    ups.Execute(up2 =>
                                    {
                                        seen.Add("upsert " + up1.Status + " " + up2.Status);
                                        var del = db.GetDeleteQuery();
                                        del.BaseTable = "people";
                                        del.AddWhere("name", FilterOperation.IsEqualTo, "bo");
                                        del.Execute(d =>
                                        {
                                            seen.Add("delete " + d.RecordsDeleted);
                                            var count = db.GetSelectQuery();
                                            count.BaseTable = "people";
                                            count.AddWhere("name", FilterOperation.IsEqualTo, "anna");
                                            count.GetCount(c =>
                                            {
                                                seen.Add("count " + c.RecordCount);
                                                count.Offset = 1;
                                                count.UseIndex = 1;
                                                count.GetCount(c2 =>
                                                {
                                                    seen.Add("count " + c2.RecordCount);
                                                    // A NOT NULL text column added to a table that has rows.
                                                    table.Fields.Add("note", DataType.VarText);
                                                    db.CreateTable(table, added =>
                                                    {
                                                        seen.Add("add " + added.Status);
                                                        db.Close();
                                                        Node.Exit(0);
                                                    });
                                                });
                                            });
                                        });
                                    });
                                });
                            });
                        });
                    });
                });
            });
        });
        Assert.Equal(new[] { "create OK", "insert 11", "select 1 bob", "update OK 1", "upsert UPDATED INSERTED", "delete 1", "count 2", "count 2", "add OK" }, seen);
    }

    [Fact]
    public void NodeDatabaseRunsQueriesInPlace()
    {
        NodeDatabase db = NodeDatabase.Connect("[sqlite]database=" + Path.Combine(Loop.TempDir(), "songs.db"));
        var table = new DataDictionaryTable { Name = "songs" };
        table.Fields.Add("id", DataType.Int64);
        table.Fields.Add("title", DataType.VarText);
        table.Keys.Add(false, false, "id");
        Assert.Equal("OK", db.CreateTable(table));

        foreach (var (id, title) in new[] { (1L, "one"), (2L, "two"), (3L, "three") })
        {
            NodeDatabaseQuery ins = db.GetInsertQuery();
            ins.BaseTable = "songs";
            ins.Fields.SetInt64("id", id);
            ins.Fields.SetText("title", title);
            Assert.Equal("OK", ins.Insert());
            ins.Release();
        }
        NodeDatabaseQuery q = db.GetUpdateQuery();
        q.BaseTable = "songs";
        q.Fields.SetText("title", "TWO");
        q.AddWhere("id", FilterOperation.IsEqualTo, 2L);
        Assert.Equal(1, q.Update());
        q.Release();

        q = db.GetDeleteQuery();
        q.BaseTable = "songs";
        q.AddWhere("id", FilterOperation.IsEqualTo, 1L);
        Assert.Equal(1, q.Delete());
        q.Release();

        foreach (var (id, title) in new[] { (3L, "THREE"), (4L, "four") })
        {
            q = db.GetUpsertQuery();
            q.BaseTable = "songs";
            q.KeyFields.SetInt64("id", id);
            q.Fields.SetText("title", title);
            Assert.Equal(1, q.Upsert());
            q.Release();
        }

        q = db.GetSelectQuery();
        q.BaseTable = "songs";
        q.BatchSize = 10;
        q.AddWhere("id", FilterOperation.IsGreaterThanOrEqualTo, 2L);
        q.AddOrderBy("id");
        Assert.Equal("OK", q.Select());
        Assert.Equal(new[] { "TWO", "THREE", "four" }, new[] { q.GetString(0, 1), q.GetString(1, 1), q.GetString(2, 1) });
        q.Release();

        q = db.GetSelectQuery();
        q.BaseTable = "songs";
        Assert.Equal(3, q.Count());
        q.Release();

        q = db.GetSelectQuery();
        q.BaseTable = "songs";
        q.Offset = 1;
        Assert.Equal(3, q.Count());
        q.Release();
        db.Close();
    }
}

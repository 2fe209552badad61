/*
 * Exercises the packed buffer format, its reader and the object serializer built on it. A buffer
 * is built with T2Packer: BeginPack, then field declarations, then values, then EndPack.
 * T2UnPacker reads it back by index or name, or as a DataTable or DataSet. T2ESBMessage wraps a
 * packed body with numbered header tags. The serializer tests round-trip the model classes
 * declared here, both after pretreating their types and without doing so. The remaining tests pin
 * edge cases: missing names, masked fields, buffer reuse, choosing field types from values, CopyTo
 * on long columns and a byte in a char column.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TORREBEX.Communication;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Element type of PackerOrder.Legs; lets the round-trip test check that a list of nested
    /// objects keeps its order and both fields of each element.
    /// </summary>
    [Serializable]
    public class PackerLeg
    {
        public string Symbol { get; set; }
        public int Qty { get; set; }
    }

    /// <summary>
    /// The single nested object in PackerOrder, pairing a string with a long.
    /// </summary>
    [Serializable]
    public class PackerInner
    {
        public string Desk { get; set; }
        public long Ref { get; set; }
    }

    /// <summary>
    /// Gives the round-trip test one member of each kind it checks: string, int, long, double,
    /// decimal, bool, DateTime, a nested object, a list of objects and an int array.
    /// </summary>
    [Serializable]
    public class PackerOrder
    {
        public string Code { get; set; }
        public int Qty { get; set; }
        public long Id { get; set; }
        public double Price { get; set; }
        public decimal Fee { get; set; }
        public bool Urgent { get; set; }
        public DateTime At { get; set; }
        public int Limit { get; set; }
        /// <summary>
        /// The round-trip test sets Limit to 99 with this flag false and expects Limit back as 0,
        /// so the flag decides whether Limit is carried at all.
        /// </summary>
        public bool LimitSpecified { get; set; }
        public PackerInner Inner { get; set; }
        public List<PackerLeg> Legs { get; set; }
        public int[] Slots { get; set; }
    }

    public enum PackerSide { Buy, Sell }

    /// <summary>
    /// Holds an enum and a Guid, which the test round-trips only through a serializer that
    /// pretreated this type.
    /// </summary>
    public class PackerTagged
    {
        public string Code { get; set; }
        public PackerSide Side { get; set; }
        public Guid Ref { get; set; }
    }

    /// <summary>
    /// Holds signed, unsigned and decimal members that the test round-trips through a serializer
    /// that was never pretreated.
    /// </summary>
    public class PackerWide
    {
        public long Id { get; set; }
        public uint Count { get; set; }
        public ushort Lot { get; set; }
        public ulong Seq { get; set; }
        public decimal Fee { get; set; }
    }

    public class PackerTests
    {
        [Fact]
        public void Packer_TwoDatasetsReadBackThroughUnPacker()
        {
            T2Packer packer = new T2Packer();
            // BeginPack opens the first dataset, named "orders". The six AddField* calls fix
            // column order and types before any value is added. AddValue then fills cells left to
            // right, so each run of six values forms one row.
            packer.BeginPack("orders");
            packer.AddFieldStr("code");
            packer.AddFieldInt("qty");
            packer.AddFieldDouble("price", 2);
            packer.AddFieldInt64("id");
            packer.AddFieldChar("side");
            packer.AddFieldRaw("memo");
            // First row; 9000000000 is above the int range, so it checks that the int64 column
            // carries the full value.
            packer.AddValue("600000"); packer.AddValue(100); packer.AddValue(10.25); packer.AddValue(9000000000L); packer.AddValue('B'); packer.AddValue(new byte[] { 1, 2 });
            // Second row covers a negative int and an empty raw value.
            packer.AddValue("000001"); packer.AddValue(-5); packer.AddValue(3.5); packer.AddValue(7L); packer.AddValue('S'); packer.AddValue(new byte[0]);
            // NewDataset closes "orders" and starts "totals". AddField with a name and a value
            // declares a column and its one value together, which gives a one-row dataset.
            packer.NewDataset("totals", 7);
            packer.AddField("count", (object)2);
            packer.AddField("note", "done");
            packer.EndPack();

            byte[] buffer = packer.PackerBuffer;
            // The buffer must hold at least 20 bytes and start with byte 2, which the reader
            // reports as PackerVersion.
            Assert.True(buffer.Length >= 20);
            Assert.Equal(2, buffer[0]);

            // A new reader is positioned on the first dataset and its first row.
            T2UnPacker unpacker = new T2UnPacker(buffer);
            Assert.Equal(2, unpacker.PackerVersion);
            Assert.Equal(2, unpacker.DatasetCount);
            Assert.Equal("orders", unpacker.DatasetName);
            Assert.Equal(2u, unpacker.RowCount);
            Assert.Equal(6, unpacker.ColumnCount);
            Assert.Equal("price", unpacker.GetColName(2));
            // Column types come back as single ASCII letters cast to sbyte: 'D' for the double
            // column and 'L' for the int64 one.
            Assert.Equal((sbyte)'D', unpacker.GetColType(2));
            Assert.Equal(2, unpacker.GetColScale(2));
            Assert.Equal((sbyte)'L', unpacker.GetColTypeByName("id"));
            Assert.Equal("600000", unpacker.GetStr("code"));
            Assert.Equal(100, unpacker.GetInt("qty"));
            Assert.Equal(10.25, unpacker.GetDouble("price"));
            // GetDecimal on a double column returns the same 10.25. GetStrByIndex(3) on the long
            // column gives its decimal text.
            Assert.Equal(10.25m, unpacker.GetDecimal("price"));
            Assert.Equal(9000000000L, unpacker.GetInt64("id"));
            Assert.Equal("9000000000", unpacker.GetStrByIndex(3));
            Assert.Equal('B', unpacker.GetChar("side"));
            Assert.Equal(new byte[] { 1, 2 }, unpacker.GetRaw("memo"));
            // Next moves to the second row. Index accessors count from 0 in declaration order, so
            // 1 is qty and 4 is side.
            unpacker.Next();
            Assert.Equal(-5, unpacker.GetIntByIndex(1));
            Assert.Equal('S', unpacker.GetCharByIndex(4));
            // Overloads that take a default return it instead of throwing. This holds for an
            // unknown name and, on the next line, for the memo cell, which is empty in this row.
            Assert.Equal(42, unpacker.GetInt("missing", 42));
            Assert.Equal("none", unpacker.GetStrByIndex(5, "none"));
            unpacker.Next();
            // A second Next moves past the last row, so IsEOF becomes true.
            Assert.True(unpacker.IsEOF);

            // Captions in the list are matched to columns by position: "Code" becomes the caption
            // of column 0 while its name stays "code". The int64 column maps to long, and both
            // rows are exported even though the cursor is at EOF.
            DataTable table = unpacker.ToDataTable(new List<string> { "Code" });
            Assert.Equal("orders", table.TableName);
            Assert.Equal("Code", table.Columns[0].Caption);
            Assert.Equal(typeof(long), table.Columns["id"].DataType);
            Assert.Equal(2, table.Rows.Count);
            Assert.Equal("000001", table.Rows[1]["code"]);
            Assert.Equal(9000000000L, table.Rows[0]["id"]);

            // SetCurrentDataset switches datasets by name. ToDataSet(null) then yields one table
            // per dataset, each named after its dataset.
            unpacker.SetCurrentDataset("totals");
            Assert.Equal(2, unpacker.GetInt("count"));
            Assert.Equal("done", unpacker.GetStr("note"));
            DataSet set = unpacker.ToDataSet(null);
            Assert.Equal(2, set.Tables.Count);
            Assert.Equal("done", set.Tables["totals"].Rows[0]["note"]);
            unpacker.Dispose();

            // UnPack on the packer gives a reader over a buffer byte-for-byte equal to
            // PackerBuffer.
            IT2UnPacker again = packer.UnPack();
            Assert.Equal(buffer, again.PackerBuffer);
            again.Dispose();
            packer.Dispose();
        }

        [Fact]
        public void EsbMessage_HeaderTagsAndBodyRoundTripThroughBytes()
        {
            // The body is an ordinary packed buffer. The message stores it as MsgBody, and
            // GetUnPacker reads it back later.
            T2Packer body = new T2Packer();
            body.BeginPack();
            body.AddField("account", "A01");
            body.EndPack();

            T2ESBMessage msg = new T2ESBMessage();
            // Sets the packet type 0 and the function id, which the copy reports as PacketType and
            // FunctionID.
            msg.Prepare(0, 331100);
            msg.PacketID = 12;
            msg.ReturnCode = 0;
            msg.ErrorNo = 3;
            msg.ErrorInfo = "bad";
            msg.SystemNo = 4;
            msg.SubSystemNo = 5;
            msg.BranchNo = 6;
            msg.CompanyNo = 7;
            msg.SenderID = 8;
            msg.OspfName = "src";
            msg.ServerName = "hub";
            msg.ConnectID = 9;
            msg.Priority = 2;
            msg.LivingTime = 30;
            msg.TTL = 5;
            msg.Language = "en";
            msg.SerialNumber = 42;
            // Two values under the same tag 60 are appended, not replaced, so the copy counts 2
            // with "y" at position 1.
            msg.SetStringAtTail(60, "x");
            msg.SetStringAtTail(60, "y");
            msg.MsgBody = body.PackerBuffer;

            T2ESBMessage copy = new T2ESBMessage();
            // Assigning MsgBuffer to a fresh message parses every header tag and the body out of
            // the serialized bytes.
            copy.MsgBuffer = msg.MsgBuffer;
            Assert.Equal(331100, copy.FunctionID);
            Assert.Equal(0, copy.PacketType);
            Assert.Equal(12, copy.PacketID);
            Assert.Equal(3, copy.ErrorNo);
            Assert.Equal("bad", copy.ErrorInfo);
            Assert.Equal(4, copy.SystemNo);
            Assert.Equal(5, copy.SubSystemNo);
            // BranchNo set as 6 also reads as the string "6". NeighborName was never set and reads
            // as an empty string, not null.
            Assert.Equal("6", copy.BranchNoString);
            Assert.Equal(7, copy.CompanyNo);
            Assert.Equal(8, copy.SenderID);
            Assert.Equal("src", copy.OspfName);
            Assert.Equal("", copy.NeighborName);
            Assert.Equal("hub", copy.ServerName);
            Assert.Equal(9, copy.ConnectID);
            Assert.Equal(2, copy.Priority);
            Assert.Equal(30, copy.LivingTime);
            Assert.Equal(5, copy.TTL);
            Assert.Equal("en", copy.Language);
            Assert.Equal(42L, copy.SerialNumber);
            Assert.Equal(2, copy.GetCount(60));
            Assert.Equal("y", copy.GetString(60, 1));
            // The test expects the copy to equal the original when the flag is true but not when
            // it is false.
            Assert.True(copy.Equals(msg, true));
            Assert.False(copy.Equals(msg, false));

            List<int> tags = new List<int>();
            // BeginTour restarts the walk. GetItem(true) then yields one tag item per call until
            // it returns null, and the test expects them in ascending tag order.
            copy.BeginTour();
            for (IT2TagItem item = copy.GetItem(true); item != null; item = copy.GetItem(true))
                tags.Add(item.Tag);
            Assert.Equal(tags.OrderBy(t => t), tags);
            Assert.Contains(5, tags);
            Assert.Contains(8, tags);
            Assert.Contains(60, tags);

            IT2UnPacker unpacker = copy.GetUnPacker();
            Assert.Equal("A01", unpacker.GetStr("account"));
            unpacker.Dispose();

            // Turning the request into an answer sets PacketType to 1, and the copy then no longer
            // equals the original even with the flag true.
            copy.ChangeReq2AnsMessage();
            Assert.Equal(1, copy.PacketType);
            Assert.False(copy.Equals(msg, true));
            // Removing tag 60 drops both of its values, so IsExist reports false.
            copy.RemoveTag(60);
            Assert.False(copy.IsExist(60));
        }

        [Fact]
        public void Serializer_ObjectWithNestedObjectAndListRoundTrips()
        {
            // Id is 1 << 40 (1099511627776), which cannot fit in an int, so the test proves the
            // long keeps its full width.
            PackerOrder order = new PackerOrder
            {
                Code = "600000", Qty = 3, Id = 1L << 40, Price = 9.5, Fee = 1.25m, Urgent = true,
                At = new DateTime(2024, 5, 6, 7, 8, 9, 10), Limit = 99, LimitSpecified = false,
                Inner = new PackerInner { Desk = "d1", Ref = 77 },
                Legs = new List<PackerLeg> { new PackerLeg { Symbol = "a", Qty = 1 }, new PackerLeg { Symbol = "b", Qty = 2 } },
                Slots = new[] { 4, 5, 6 }
            };
            T2PackerSerializer serializer = new T2PackerSerializer();
            // Scans the test assembly's file for types. At least the three serializable classes
            // above are found, hence the >= 3 check.
            serializer.PretreatFromAssembly(typeof(PackerOrder).Assembly.Location);
            Assert.True(serializer.PreObjectCount >= 3);

            byte[] buffer = serializer.SerializeToPacker(order);
            PackerOrder back = serializer.DeserializeFromPacker<PackerOrder>(buffer);

            Assert.Equal("600000", back.Code);
            Assert.Equal(3, back.Qty);
            Assert.Equal(1L << 40, back.Id);
            Assert.Equal(9.5, back.Price);
            Assert.Equal(1.25m, back.Fee);
            Assert.True(back.Urgent);
            Assert.Equal(order.At, back.At);
            // Limit returns as 0 rather than 99 because LimitSpecified was false.
            Assert.Equal(0, back.Limit);
            Assert.False(back.LimitSpecified);
            Assert.Equal("d1", back.Inner.Desk);
            Assert.Equal(77, back.Inner.Ref);
            Assert.Equal(2, back.Legs.Count);
            Assert.Equal("b", back.Legs[1].Symbol);
            Assert.Equal(2, back.Legs[1].Qty);
            Assert.Equal(new[] { 4, 5, 6 }, back.Slots);

            List<PackerLeg> legs = new List<PackerLeg>();
            // A list serializes on its own as well; this overload fills the list passed by ref.
            serializer.DeserializeFromPacker(ref legs, serializer.SerializeToPacker(order.Legs));
            Assert.Equal(new[] { "a", "b" }, legs.ConvertAll(l => l.Symbol).ToArray());
        }

        [Fact]
        public void Serializer_EnumGuidWhenPretreatedAndWideNumbersWithoutRoundTrip()
        {
            T2PackerSerializer pretreated = new T2PackerSerializer();
            // Only PackerTagged is pretreated here, and its enum and Guid members survive the
            // round trip.
            pretreated.PretreatFromType(typeof(PackerTagged));
            Guid id = new Guid("0f8fad5b-d9cb-469f-a165-70867728950e");
            PackerTagged tagged = pretreated.DeserializeFromPacker<PackerTagged>(
                pretreated.SerializeToPacker(new PackerTagged { Code = "c1", Side = PackerSide.Sell, Ref = id }));
            Assert.Equal("c1", tagged.Code);
            Assert.Equal(PackerSide.Sell, tagged.Side);
            Assert.Equal(id, tagged.Ref);

            // This serializer is never pretreated, and PreObjectCount stays 0 after use. Its long,
            // uint, ushort, ulong (1 << 50, beyond uint) and decimal values still come back
            // unchanged.
            T2PackerSerializer plain = new T2PackerSerializer();
            PackerWide wide = plain.DeserializeFromPacker<PackerWide>(
                plain.SerializeToPacker(new PackerWide { Id = 1L << 40, Count = 7, Lot = 9, Seq = 1UL << 50, Fee = 1.25m }));
            Assert.Equal(0, plain.PreObjectCount);
            Assert.Equal(1L << 40, wide.Id);
            Assert.Equal(7u, wide.Count);
            Assert.Equal((ushort)9, wide.Lot);
            Assert.Equal(1UL << 50, wide.Seq);
            Assert.Equal(1.25m, wide.Fee);
        }

        [Fact]
        public void UnPacker_MissingFieldOrDatasetThrowsAndFindColIndexGivesMinusOne()
        {
            T2Packer packer = new T2Packer();
            packer.BeginPack();
            packer.AddField("a", "1");
            packer.EndPack();
            T2UnPacker unpacker = new T2UnPacker(packer.PackerBuffer);

            // FindColIndex returns -1 for an unknown name and the zero-based index otherwise. By
            // contrast, named getters and SetCurrentDataset throw T2UnPackerException, with
            // ErrorNo FieldNotExists for a missing field.
            Assert.Equal(-1, unpacker.FindColIndex("nope"));
            Assert.Equal(0, unpacker.FindColIndex("a"));
            T2UnPackerException e = Assert.Throws<T2UnPackerException>(() => unpacker.GetStr("nope"));
            Assert.Equal((int)T2UnPackerErrorNo.FieldNotExists, e.ErrorNo);
            Assert.Throws<T2UnPackerException>(() => unpacker.GetRaw("nope"));
            Assert.Throws<T2UnPackerException>(() => unpacker.SetCurrentDataset("nope"));
            // A null buffer gives a reader with zero datasets rather than an exception.
            Assert.Equal(0, new T2UnPacker((byte[])null).DatasetCount);
        }

        [Fact]
        public void UnPacker_EncryptFieldsHidesTheNamedValues()
        {
            T2Packer packer = new T2Packer();
            packer.BeginPack();
            packer.AddFields(new List<string> { "user", "password" }, new List<object> { "u1", "secret" });
            packer.EndPack();

            T2UnPacker unpacker = new T2UnPacker(packer.PackerBuffer);
            // EncryptFields returns a new buffer in which each named field reads as "******" while
            // the other fields stay as packed. The source reader keeps returning the original
            // value.
            T2UnPacker hidden = new T2UnPacker(unpacker.EncryptFields(new List<string> { "password" }));
            Assert.Equal("u1", hidden.GetStr("user"));
            Assert.Equal("******", hidden.GetStr("password"));
            Assert.Equal("secret", unpacker.GetStr("password"));
        }

        [Fact]
        public void Packer_BufferHandedOutStaysWhenThePackerIsReused()
        {
            T2Packer packer = new T2Packer();
            packer.BeginPack();
            packer.AddField("a", "first");
            packer.EndPack();
            // Taken after the first EndPack. The packer is then reused, and the test expects this
            // array to still decode to "first", so a later pack leaves it untouched.
            byte[] first = packer.PackerBuffer;

            packer.BeginPack();
            packer.AddField("a", "second");
            packer.EndPack();

            Assert.Equal("first", new T2UnPacker(first).GetStr("a"));
            Assert.Equal("second", new T2UnPacker(packer.PackerBuffer).GetStr("a"));
        }

        [Fact]
        public void AddFields_PacksEachValueByItsType()
        {
            T2Packer packer = new T2Packer();
            packer.BeginPack();
            // The column type follows each value's runtime type: string gives S, int I, double D,
            // char C and byte[] R, so the five columns read back as "SIDCR".
            packer.AddFields(new List<string> { "s", "i", "d", "c", "r" }, new List<object> { "x", 5, 1.5, 'Y', new byte[] { 9, 8 } });
            packer.EndPack();

            T2UnPacker unpacker = new T2UnPacker(packer.PackerBuffer);
            Assert.Equal("SIDCR", new string(new[] { 0, 1, 2, 3, 4 }.Select(i => (char)unpacker.GetColType(i)).ToArray()));
            Assert.Equal(new byte[] { 9, 8 }, unpacker.GetRaw("r"));
            Assert.Equal(5, unpacker.GetInt("i"));
        }

        [Fact]
        public void CopyTo_CopiesLongColumns()
        {
            T2Packer packer = new T2Packer();
            packer.BeginPack();
            packer.AddFieldInt64("id");
            packer.AddValue(1L << 40);
            packer.EndPack();

            T2Packer target = new T2Packer();
            // Copies the packed content into another packer. The value 1 << 40 would not survive a
            // 32-bit copy, so it shows that the long column keeps its full width.
            packer.CopyTo(target);
            Assert.Equal(1L << 40, new T2UnPacker(target.PackerBuffer).GetInt64("id"));
        }

        [Fact]
        public void AddField_ByteIntoCharColumnKeepsItsValue()
        {
            T2Packer packer = new T2Packer();
            packer.BeginPack();
            // Declares a char column ('C') and fills it with byte 200, which lies above the ASCII
            // range. The test expects 200 back from GetCharByIndex.
            packer.AddField("b", (sbyte)'C', (byte)200);
            packer.EndPack();

            Assert.Equal(200, new T2UnPacker(packer.PackerBuffer).GetCharByIndex(0));
        }
    }
}

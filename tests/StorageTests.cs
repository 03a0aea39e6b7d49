/*
 * Checks the JSON file storage in the tests' data folder. Storage gives empty data and leaves
 * valid JSON on disk when its file is missing or unreadable. ListStorage keeps items by order and
 * writes its changes to the file, so a new instance on the same file sees them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Xunit;

namespace iikoConnectorForSymelin.Tests
{
    public class StorageTests : Harness
    {
        public class Note : IStorageItem
        {
            public Guid orderId { get; set; }
            public string text { get; set; }
        }

        [Fact]
        public void MissingFileGivesNewDataAndIsWrittenAtOnce()
        {
            // With no file, "[]" is on disk before anything is added.
            var storage = new Storage<List<string>>("missing.json");

            Assert.Empty(storage.GetData());
            Assert.Equal("[]", System.IO.File.ReadAllText(File("missing.json")));
        }

        [Theory]
        [InlineData("{ broken")]
        [InlineData("null")]
        public void UnreadableFileGivesFreshDataAndValidJson(string content)
        {
            // "null" parses to no list at all, yet the storage still gives an empty list and
            // rewrites the file as valid JSON.
            System.IO.File.WriteAllText(File("unreadable.json"), content);

            var storage = new Storage<List<string>>("unreadable.json");

            Assert.Empty(storage.GetData());
            Assert.Empty(JsonConvert.DeserializeObject<List<string>>(System.IO.File.ReadAllText(File("unreadable.json"))));
        }

        [Fact]
        public void ListStorageKeepsOrderLinkedItems()
        {
            var order = Guid.NewGuid();
            var other = Guid.NewGuid();
            var list = new ListStorage<Note>("notes.json");
            list.AddData(new Note { orderId = order, text = "first" });
            list.AddData(new Note { orderId = other, text = "other" });
            list.AddData(new Note { orderId = order, text = "last" });

            var reopened = new ListStorage<Note>("notes.json");
            // Two items share one order, and the lookup gives the later one, "last", from the
            // file.
            Assert.Equal("last", ((Note)CallInternal(reopened, "GetData", order)).text);

            reopened.RemoveData(order);
            // The removal is saved: a fresh instance finds nothing for that order, while the other
            // order's item stays.
            Assert.Null(CallInternal(new ListStorage<Note>("notes.json"), "GetData", order));
            Assert.Equal("other", ((Note)CallInternal(reopened, "GetData", other)).text);
        }
    }
}

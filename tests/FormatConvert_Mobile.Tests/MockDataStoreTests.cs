/*
 * This test runs MockDataStore through add, get, update and delete, starting from its six seeded
 * items.
 */
using FormatConvert_Mobile.Models;
using FormatConvert_Mobile.Services;

namespace FormatConvert_Mobile.Tests
{
    public class MockDataStoreTests
    {
        [Fact]
        public async Task J18_TheStoreAddsGetsUpdatesAndDeletesItems()
        {
            var store = new MockDataStore();
            Assert.Equal(6, (await store.GetItemsAsync()).Count());

            var item = new Item { Id = "x", Text = "mine" };
            Assert.True(await store.AddItemAsync(item));
            Assert.Same(item, await store.GetItemAsync("x"));

            var first = (await store.GetItemsAsync()).First();
            var changed = new Item { Id = first.Id, Text = "changed" };
            await store.UpdateItemAsync(changed);
            // UpdateItemAsync replaces the item with the same Id, and the replacement ends up
            // last, so the count stays at seven.
            Assert.Same(changed, (await store.GetItemsAsync()).Last());
            Assert.Equal(7, (await store.GetItemsAsync()).Count());

            Assert.True(await store.DeleteItemAsync("x"));
            // A missing Id gives null rather than throwing.
            Assert.Null(await store.GetItemAsync("x"));
            Assert.Equal(6, (await store.GetItemsAsync()).Count());
        }
    }
}

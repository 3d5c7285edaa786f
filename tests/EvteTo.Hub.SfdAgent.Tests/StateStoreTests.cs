/*
 * Tests the registry-backed StateStore and the layers over it: Settings, SfdFlags with creation
 * times and timeouts, SfdPolicies per machine and per app, stores and records with their open,
 * create, copy, move and delete calls, typed values and child records. Each test works on the
 * stateStore from RegistryTest and leaves cleanup to its Dispose. Records handed out through out
 * parameters are disposed by the test, through using or directly. MemoryRecord supplies a record
 * of another kind, so AddRecord can be checked against a source that is not in the registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

using EvteTo.Hub.SfdAgent.Common;
using EvteTo.Hub.SfdAgent.Configuration;

namespace EvteTo.Hub.SfdAgent.Tests
{
    public class StateStoreTests : RegistryTest
    {
        /// <summary>
        /// Backed by byte, so reading it back checks that an enum with a non-int base type returns
        /// as the same member.
        /// </summary>
        private enum Level : byte
        {
            High = 200,
        }

        [Fact]
        public void SettingsAreSetReadAndDeleted()
        {
            var settings = new Settings(stateStore);
            // 7 round-trips as an int; after DeleteValue both HasValue and GetValue report false.
            Assert.True(settings.SetValue("Test.Value", 7));
            Assert.True(settings.HasValue("Test.Value"));
            Assert.True(settings.GetValue("Test.Value", out int value));
            Assert.Equal(7, value);
            Assert.True(settings.DeleteValue("Test.Value"));
            Assert.False(settings.HasValue("Test.Value"));
            Assert.False(settings.GetValue("Test.Value", out value));
        }

        [Fact]
        public void FlagsKeepTheirTimeUnlessRenewed()
        {
            var flags = new SfdFlags(stateStore);
            // An hour in the past, so a renewed time is easy to tell from the kept one.
            var past = DateTime.Now.AddHours(-1);
            Assert.True(flags.SetFlag("TestFlag", past));
            // Setting an existing flag without updateTime keeps the time it was created with.
            Assert.True(flags.SetFlag("TestFlag"));
            Assert.True(flags.GetFlag("TestFlag", out DateTime createdTime));
            Assert.Equal(past, createdTime);

            Assert.True(flags.SetFlag("TestFlag", updateTime: true));
            Assert.True(flags.GetFlag("TestFlag", out createdTime));
            // Renewed to about now, which is more than 59 minutes after the old time.
            Assert.True(createdTime > past.AddMinutes(59));

            Assert.True(flags.ClearFlag("TestFlag"));
            Assert.False(flags.HasFlag("TestFlag"));
            Assert.False(flags.GetFlag("TestFlag", out _));
        }

        [Fact]
        public void CheckFlagTimesOutWithAndWithoutDelete()
        {
            var flags = new SfdFlags(stateStore);
            Assert.False(flags.CheckFlag("TestFlag"));
            // 100 seconds old: neither the default timeout nor 1000 expires it, but 10 does.
            flags.SetFlag("TestFlag", DateTime.Now.AddSeconds(-100));
            Assert.True(flags.CheckFlag("TestFlag"));
            Assert.True(flags.CheckFlag("TestFlag", 1000));
            // With deleteOnTimeout false, an expired flag reports false but stays; by default it
            // is deleted.
            Assert.False(flags.CheckFlag("TestFlag", 10, deleteOnTimeout: false));
            Assert.True(flags.HasFlag("TestFlag"));
            Assert.False(flags.CheckFlag("TestFlag", 10));
            Assert.False(flags.HasFlag("TestFlag"));
        }

        [Fact]
        public void PoliciesOfAnAppStandApartFromTheMachineWideOnes()
        {
            var policies = new SfdPolicies(stateStore);
            // PolicyNames declares no members here, so a number is cast to get a policy.
            var policy = (SfdConstants.PolicyNames)1;
            var appId = Guid.NewGuid();
            Assert.True(policies.SetPolicyValue(policy, 5));
            // The machine-wide value does not stand in for an app: the app's policy is unset and
            // reads as 0, the int default.
            Assert.False(policies.IsPolicySet(policy, appId));
            Assert.Equal(0, policies.GetPolicyValue<int>(policy, appId));
            Assert.True(policies.SetPolicyValue(policy, appId, 9));
            Assert.Equal(5, policies.GetPolicyValue<int>(policy));
            Assert.Equal(9, policies.GetPolicyValue<int>(policy, appId));

            // Clearing the machine-wide policy leaves the app's own value in place.
            Assert.True(policies.ClearPolicy(policy));
            Assert.False(policies.IsPolicySet(policy));
            Assert.True(policies.IsPolicySet(policy, appId));
        }

        [Fact]
        public void StoresAndRecordsAreOpenedCreatedAndDeleted()
        {
            // A read-only open of a missing store fails instead of creating it.
            Assert.False(stateStore.OpenStore("TestStore", readOnly: true, out IStateRecord record));
            Assert.True(stateStore.OpenOrCreateStore("TestStore", out record));
            record.Dispose();
            Assert.True(stateStore.HasStore("TestStore"));
            Assert.True(stateStore.OpenOrCreateRecord("TestStore", "Child", out record));
            record.Dispose();
            Assert.True(stateStore.OpenRecord("TestStore", "Child", readOnly: true, out record));
            record.Dispose();
            // The base record lies above AppDeploymentAgent, the key the stores live under.
            Assert.True(stateStore.OpenBaseRecord(readOnly: true, out record));
            Assert.True(record.HasRecord("AppDeploymentAgent"));
            record.Dispose();

            // Deleting a record leaves its store, which is deleted separately.
            Assert.True(stateStore.DeleteRecord("TestStore", "Child"));
            Assert.False(stateStore.OpenRecord("TestStore", "Child", readOnly: true, out record));
            Assert.True(stateStore.DeleteStore("TestStore"));
            Assert.False(stateStore.HasStore("TestStore"));
        }

        [Fact]
        public void MoveRecordAndCopyRecordTakeValuesAndChildren()
        {
            Assert.True(stateStore.OpenOrCreateRecord("TestStore", "Record", out IStateRecord record));
            // The stacked using blocks close the child before the parent.
            using (record)
            using (IStateRecord child = record.GetOrCreateRecord("Child"))
            {
                record.SetValue("Value", 3L);
                child.SetValue("Text", "x");
            }
            Assert.True(stateStore.OpenStore("TestStore", readOnly: false, out IStateRecord source));
            using (source)
            {
                // Copying leaves the source record in place under TestStore.
                Assert.True(stateStore.CopyRecord(source, "TestStore2", "Record"));
                Assert.True(source.HasRecord("Record"));
                const string appId = "{3F2504E0-4F89-11D3-9A0C-0305E82C3301}";
                using (IStateRecord app = source.GetOrCreateRecord(appId))
                    app.SetValue("Value", 1L);
                // Moved into itself, the record cannot be added to the destination, so it stays.
                Assert.False(stateStore.MoveRecord(source, "TestStore\\" + appId, appId));
                Assert.True(source.HasRecord(appId));
                // After the move the source is gone, so the later move and copy of Record both
                // fail.
                Assert.True(stateStore.MoveRecord(source, "TestStore3", "Record"));
                Assert.False(source.HasRecord("Record"));
                Assert.False(stateStore.MoveRecord(source, "TestStore3", "Record"));
                Assert.False(stateStore.CopyRecord(source, "TestStore3", "Record"));
            }
            // Both destinations hold the value and the child with its text, so copy and move carry
            // the whole subtree.
            foreach (string store in new[] { "TestStore2", "TestStore3" })
            {
                Assert.True(stateStore.OpenRecord(store, "Record", readOnly: true, out record));
                using (record)
                {
                    Assert.Equal(3L, record.GetValue<long>("Value"));
                    Assert.True(record.GetRecord("Child", readOnly: true, out IStateRecord child));
                    Assert.Equal("x", child.GetValue<string>("Text"));
                    child.Dispose();
                }
            }
        }

        [Fact]
        public void RecordsReadBackTypedValues()
        {
            Assert.True(stateStore.OpenOrCreateStore("TestStore", out IStateRecord record));
            using (record)
            {
                // MaxValue of the unsigned types and MinValue of long sit at the ends of their
                // ranges, where a sign or size mix-up would show.
                Assert.True(record.SetValue("Enum", Level.High));
                Assert.True(record.SetValue("Long", long.MinValue));
                Assert.True(record.SetValue("ULong", ulong.MaxValue));
                Assert.True(record.SetValue("UInt", uint.MaxValue));
                Assert.True(record.SetValue("Bool", true));
                Assert.True(record.SetValue("Text", "text"));
                Assert.True(record.Save());

                Assert.Equal(Level.High, record.GetValue<Level>("Enum"));
                Assert.Equal(long.MinValue, record.GetValue<long>("Long"));
                Assert.Equal(ulong.MaxValue, record.GetValue<ulong>("ULong"));
                Assert.Equal(uint.MaxValue, record.GetValue<uint>("UInt"));
                Assert.True(record.GetValue<bool>("Bool"));
                // Sorted because the order in which GetValues returns names is not part of the
                // check.
                Assert.Equal(new[] { "Bool", "Enum", "Long", "Text", "UInt", "ULong" }, record.GetValues().Select(v => v.Name).OrderBy(n => n));

                Assert.True(record.DeleteValue("Text"));
                Assert.False(record.HasValue("Text"));
                // A missing value yields the given default, and the out overload returns false.
                Assert.Equal("none", record.GetValue("Text", "none"));
                Assert.False(record.GetValue("Text", out string _));
            }
        }

        [Fact]
        public void RecordsHoldChildRecordsAndRecordsOfAnotherKind()
        {
            Assert.True(stateStore.OpenOrCreateStore("TestStore", out IStateRecord record));
            using (record)
            {
                record.GetOrCreateRecord("Child").Dispose();
                // MemoryRecord answers only Name, GetValues, GetRecords and Dispose, so this
                // passing shows AddRecord builds the copy, inner record included, from those
                // alone.
                var other = new MemoryRecord("Other", new[] { ("Count", (object)2) }, new MemoryRecord("Inner", new[] { ("Name", (object)"inner") }));
                Assert.True(record.AddRecord(other));
                Assert.True(record.HasRecord("Child"));
                // Names are lowercased so the test does not depend on the case they come back in.
                Assert.Equal(new[] { "child", "other" }, record.GetRecords(true).Select(r => r.Name.ToLowerInvariant()).OrderBy(n => n));

                Assert.True(record.GetRecord("Other", readOnly: true, out IStateRecord added));
                using (added)
                {
                    Assert.Equal(2, added.GetValue<int>("Count"));
                    Assert.True(added.GetRecord("Inner", readOnly: true, out IStateRecord inner));
                    Assert.Equal("inner", inner.GetValue<string>("Name"));
                    inner.Dispose();
                }

                Assert.True(record.DeleteRecord("Child"));
                Assert.False(record.HasRecord("Child"));
                Assert.False(record.GetRecord("Child", readOnly: true, out _));
                // Deleting the record opened as the store removes the store itself, as the check
                // after the block shows.
                Assert.True(record.Delete());
            }
            Assert.False(stateStore.HasStore("TestStore"));
        }

        /// <summary>
        /// A record kept in memory, another kind than the registry's.
        /// </summary>
        private sealed class MemoryRecord : IStateRecord
        {
            /// <summary>
            /// Name and value pairs that GetValues hands out unchanged.
            /// </summary>
            private readonly (string Name, object Value)[] values;
            /// <summary>
            /// Child records that GetRecords hands out whatever readOnly is asked.
            /// </summary>
            private readonly IStateRecord[] records;

            /// <summary>
            /// Takes child records as params, so a leaf needs none and a nested one is passed
            /// inline.
            /// </summary>
            public MemoryRecord(string name, (string Name, object Value)[] values, params IStateRecord[] records)
            {
                this.Name = name;
                this.values = values;
                this.records = records;
            }

            public string Name { get; }
            public IEnumerable<(string Name, object Value)> GetValues() => values;
            public IEnumerable<IStateRecord> GetRecords(bool readOnly) => records;
            /// <summary>
            /// Nothing to release; the member exists because IStateRecord is disposable.
            /// </summary>
            public void Dispose()
            {
            }

            /// <summary>
            /// Every other member throws, so any use of them by the code under test fails the test.
            /// </summary>
            public string Path => throw new NotSupportedException();
            public bool Exists() => throw new NotSupportedException();
            public bool HasValue(string name) => throw new NotSupportedException();
            public T GetValue<T>(string name, T defaultValue = default(T)) => throw new NotSupportedException();
            public bool GetValue<T>(string name, out T value) => throw new NotSupportedException();
            public bool SetValue<T>(string name, T value) => throw new NotSupportedException();
            public bool DeleteValue(string name) => throw new NotSupportedException();
            public bool Delete() => throw new NotSupportedException();
            public bool DeleteRecord(string name) => throw new NotSupportedException();
            public bool HasRecord(string name) => throw new NotSupportedException();
            public bool GetRecord(string name, bool readOnly, out IStateRecord record) => throw new NotSupportedException();
            public IStateRecord GetOrCreateRecord(string name) => throw new NotSupportedException();
            public bool AddRecord(IStateRecord record) => throw new NotSupportedException();
            public bool Save() => throw new NotSupportedException();
        }
    }
}

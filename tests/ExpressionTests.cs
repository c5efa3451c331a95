/*
 * Checks the expression helpers in memory, with no database. It covers filters and selectors
 * parsed from text, dynamic Where and Select with a transform applied to the parsed lambda, policy
 * checks inserted into filters and projections, extraction of a member-equals-value comparison,
 * and the rewrite of Keys.Contains into ContainsKey. Most tests compile the resulting lambda and
 * run it over the same three records through Ids, so each assertion is the list of ids the filter
 * lets through, in array order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core.Exceptions;
using System.Linq.Expressions;
using NationalInstruments.Skyline.DataStore.Core;
using NationalInstruments.Skyline.DataStore.Expressions;
using Xunit;

namespace NationalInstruments.Skyline.DataStore.Tests
{
    public class ExpressionTests
    {
        /// <summary>
        /// Values are 1, 2 and 3, with times at the start of 2020, 2021 and 2022. Records 1 and 3
        /// carry a "k" tag, and record 2 has an empty tag dictionary, which the Keys.Contains test
        /// relies on.
        /// </summary>
        private static readonly Record[] Records =
        {
            new Record { Id = "1", Name = "a", Value = 1, Time = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc), Tags = new Dictionary<string, string> { ["k"] = "v" } },
            new Record { Id = "2", Name = "b", Value = 2, Time = new DateTime(2021, 1, 1, 0, 0, 0, DateTimeKind.Utc), Tags = new Dictionary<string, string>() },
            new Record { Id = "3", Name = "c", Value = 3, Time = new DateTime(2022, 1, 1, 0, 0, 0, DateTimeKind.Utc), Tags = new Dictionary<string, string> { ["k"] = "w" } },
        };

        /// <summary>
        /// Name is readable by records 1 and 2, Value by 2 and 3, and any other member by 3 alone;
        /// a fresh instance is built on each call.
        /// </summary>
        private static ResourcesByMemberAccessRights<Record> Rights()
        {
            var rights = new ResourcesByMemberAccessRights<Record>();
            rights.SetResourcesThatCanAccessMember(x => x.Name, new[] { "1", "2" });
            rights.SetResourcesThatCanAccessMember(x => x.Value, new[] { "2", "3" });
            rights.SetResourcesThatCanAccessNotConfiguredMembers(new[] { "3" });
            return rights;
        }

        /// <summary>
        /// The cast only succeeds for a lambda that takes a Record and returns bool, which every
        /// filter passed here is.
        /// </summary>
        private static string[] Ids(LambdaExpression filter) =>
            Records.Where((Func<Record, bool>)filter.Compile()).Select(r => r.Id).ToArray();

        [Fact]
        public void FilterParserSelectsItemsAndReadsDateTimeAsUtc()
        {
            // Record 2 is the only match: record 1 fails Value >= 2, and record 3, dated 2022,
            // fails the date bound.
            var filter = new FilterParser<Record>().Parse("Value >= 2 && Time < \"2021-06-01\"");

            Assert.Equal(new[] { "2" }, Ids(filter));
            // The body is the && node; its right operand is the Time comparison, whose right
            // operand holds the parsed date constant.
            var constant = ((BinaryExpression)((BinaryExpression)filter.Body).Right).Right;
            Assert.Equal(DateTimeKind.Utc, ((DateTime)((ConstantExpression)constant).Value).Kind);
            Assert.Throws<ParseException>(() => new FilterParser<Record>().Parse("Value >>"));
        }

        [Fact]
        public void ParsedLambdasAreCachedByConfigAndValues()
        {
            // The same text parsed through the plain parser yields a date whose Kind is not Utc,
            // so a lambda cached for one configuration must not be handed back for the other.
            var byDefault = FilterExpressionParser.Parse<Record, bool>("Time < \"2020-06-01\"");
            var utc = new FilterParser<Record>().Parse("Time < \"2020-06-01\"");
            Assert.NotEqual(DateTimeKind.Utc, ((DateTime)((ConstantExpression)((BinaryExpression)byDefault.Body).Right).Value).Kind);
            Assert.Equal(DateTimeKind.Utc, ((DateTime)((ConstantExpression)((BinaryExpression)utc.Body).Right).Value).Kind);

            // Both lists print the same text, but each filter keeps its own values.
            Assert.Equal(new[] { "1" }, Ids(FilterExpressionParser.Parse(typeof(Record), typeof(bool), "@0.Contains(Value)", new List<int> { 1 })));
            // With { 2 } only record 2 matches, which would not hold if the lambda cached for { 1
            // } were reused.
            Assert.Equal(new[] { "2" }, Ids(FilterExpressionParser.Parse(typeof(Record), typeof(bool), "@0.Contains(Value)", new List<int> { 2 })));
        }

        [Fact]
        public void SelectorParsersProjectTheNamedMembers()
        {
            var selector = new SelectorParser<Record>().Parse<string>("Name");
            Assert.Equal(new[] { "a", "b", "c" }, Records.Select(selector.Compile()));

            // A null result type lets the parser take the type from the text. new (...) builds a
            // runtime class, so its members are read by reflection, and Value comes back as a
            // boxed int.
            var projection = FilterExpressionParser.Parse(typeof(Record), null, "new (Name, Value)");
            var projected = projection.Compile().DynamicInvoke(Records[1]);
            Assert.Equal("b", projected.GetType().GetProperty("Name").GetValue(projected));
            Assert.Equal(2, projected.GetType().GetProperty("Value").GetValue(projected));
        }

        [Fact]
        public void DynamicWhereAndSelectApplyTheirTransforms()
        {
            var source = Records.AsQueryable();
            // The transform negates the parsed predicate.
            Func<LambdaExpression, LambdaExpression> negate = l => Expression.Lambda(Expression.Not(l.Body), l.Parameters);

            // Value > 1 holds for records 2 and 3; after the negation only record 1 is left.
            var filtered = Core.DynamicQueryableExtensions.Where<Record>(source, "Value > 1", negate);
            Assert.Equal(new[] { "1" }, filtered.Cast<Record>().Select(r => r.Id));

            Func<LambdaExpression, LambdaExpression> toObject = l => Expression.Lambda(Expression.Convert(l.Body, typeof(object)), l.Parameters);
            // @0 is bound to the trailing argument 10, giving 10, 20 and 30. The transform's
            // conversion to object is what makes the element type object rather than int.
            var selected = Core.DynamicQueryableExtensions.Select(source, "Value * @0", toObject, 10);
            Assert.Equal(typeof(object), selected.ElementType);
            Assert.Equal(new object[] { 10, 20, 30 }, selected.Cast<object>());
            Expression<Func<Record, string>> name = r => r.Name;
            // An already built lambda is accepted as well, and with a null transform it selects
            // the names as written.
            Assert.Equal(new[] { "a", "b", "c" }, Core.DynamicQueryableExtensions.Select(source, name, null).Cast<string>());
            Assert.Throws<ArgumentException>(() => Core.DynamicQueryableExtensions.Select(source, "", null));
        }

        [Fact]
        public void PolicyChecksKeepOnlyRecordsAllowedToReadEveryFilteredMember()
        {
            Expression<Func<Record, bool>> filter = x => x.Name != "z" && x.Value > 0;

            var checkedFilter = QueryFilterPolicyChecksInserter.InsertPolicyChecksInFilter(filter, Rights(), x => x.Id);

            // Name is readable by 1 and 2, Value by 2 and 3: only record 2 may read both.
            Assert.Equal(new[] { "2" }, Ids(checkedFilter));

            // A member read inside a nested lambda is checked too: Tags falls back to {3}, which may not read Name.
            Expression<Func<Record, bool>> nested = x => x.Name == "a" || x.Tags.Any(t => t.Key != x.Name);
            // Record 1 passes on its left side alone, since it may read Name. Record 2's empty
            // Tags makes Any false whatever the rights.
            Assert.Equal(new[] { "1" }, Ids(QueryFilterPolicyChecksInserter.InsertPolicyChecksInFilter(nested, Rights(), x => x.Id)));
        }

        [Fact]
        public void PolicyChecksFallBackToTheDefaultSetForMembersWithNoPolicy()
        {
            Expression<Func<Record, bool>> filter = x => x.Time < DateTime.UtcNow || x.Name == "a";

            // Record 2 is dropped although its time is in the past: Time allows only record 3, and
            // its Name "b" fails the right side.
            var checkedFilter = QueryFilterPolicyChecksInserter.InsertPolicyChecksInFilter(filter, Rights(), x => x.Id);

            // Each side of the OR gets its own check: Time falls back to {3}, Name allows 1 and 2.
            Assert.Equal(new[] { "1", "3" }, Ids(checkedFilter));
        }

        [Fact]
        public void ProjectionPolicyMapsEachProjectedNameToItsResources()
        {
            var projection = FilterExpressionParser.Parse(typeof(Record), null, "new (Name as Label, Value, Tags[\"k\"] as K, 5 as Five)");

            var visitor = new QueryProjectionPolicyVisitor<Record>(Rights());

            // Execute only records the checks and returns the projection unchanged.
            Assert.Same(projection, visitor.Execute(projection));
            // Four entries are projected, but the constant 5 reads no member, so Five gets no
            // entry in Checks.
            Assert.Equal(new[] { "Label", "Value", "K" }, visitor.Checks.Keys);
            Assert.Equal(new[] { "1", "2" }, visitor.Checks["Label"]);
            Assert.Equal(new[] { "2", "3" }, visitor.Checks["Value"]);
            // An indexer on a member is looked up by that member, Tags, which has no policy here.
            Assert.Equal(new[] { "3" }, visitor.Checks["K"]);

            // An indexer on the record itself is looked up by its key.
            var byKey = new QueryProjectionPolicyVisitor<Record>(Rights());
            // The source type here is a dictionary; the key text "Name" is matched to Record's
            // Name policy, giving records 1 and 2.
            byKey.Execute(FilterExpressionParser.Parse(typeof(Dictionary<string, object>), null, "new (it[\"Name\"] as Label)"));
            Assert.Equal(new[] { "1", "2" }, byKey.Checks["Label"]);
        }

        [Fact]
        public void MemberEqualsToValueReadsMemberAndValueOnEitherSide()
        {
            var value = 7;

            // value is a captured local, not a literal, and its current value 7 is still read out
            // of the comparison.
            var result = MemberEqualsToValueExpression.FromLinqExpression<Record, int>(x => x.Value == value, x => x.Value);
            Assert.Equal("Value", result.MemberName);
            Assert.Equal(7, result.Value);

            // Operand order does not matter: the literal may stand on the left of the member.
            var reversed = MemberEqualsToValueExpression.FromLinqExpression<Record, string>(x => "n" == x.Name, x => x.Name);
            Assert.Equal(("Name", "n"), (reversed.MemberName, reversed.Value));

            // An enum member is compared through a conversion to its underlying type.
            var day = MemberEqualsToValueExpression.FromLinqExpression<Record, DayOfWeek>(x => x.Day == DayOfWeek.Friday, x => x.Day);
            Assert.Equal(("Day", DayOfWeek.Friday), (day.MemberName, day.Value));
        }

        [Fact]
        public void MemberEqualsToValueRejectsOtherShapes()
        {
            // Each of these is refused: an && of two comparisons, a > instead of ==, a comparison
            // on Value when the selector names Name, and a member on both sides with no value.
            Assert.Throws<NotSupportedException>(() => MemberEqualsToValueExpression.FromLinqExpression<Record, int>(x => x.Value == 1 && x.Name == "a", x => x.Value));
            Assert.Throws<NotSupportedException>(() => MemberEqualsToValueExpression.FromLinqExpression<Record, int>(x => x.Value > 1, x => x.Value));
            Assert.Throws<NotSupportedException>(() => MemberEqualsToValueExpression.FromLinqExpression<Record, string>(x => x.Value == 1, x => x.Name));
            Assert.Throws<NotSupportedException>(() => MemberEqualsToValueExpression.FromLinqExpression<Record, int>(x => x.Value == x.Score, x => x.Value));
        }

        [Fact]
        public void KeysContainsBecomesContainsKey()
        {
            Expression<Func<Record, bool>> filter = x => x.Tags.Keys.Contains("k");

            var modified = (Expression<Func<Record, bool>>)new DictionaryKeysContainsExpressionReplacer<string, string>().Modify(filter);

            var call = (MethodCallExpression)modified.Body;
            Assert.Equal("ContainsKey", call.Method.Name);
            // Records 1 and 3 carry the "k" tag and pass the rewritten filter.
            Assert.Equal(new[] { "1", "3" }, Ids(modified));
            // Another key type leaves the filter as it was.
            Assert.Same(filter, new DictionaryKeysContainsExpressionReplacer<int, string>().Modify(filter));
        }
    }
}

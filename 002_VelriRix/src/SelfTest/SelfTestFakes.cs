using System;
using System.Collections.Generic;
using System.Data;

// Report classes shaped like AutoCount's, for the recipe guard's self-test.
namespace VelriRix.SelfTest
{
    public class FakeUserSession
    {
    }

    public class FakeFilter
    {
        public List<string> Codes { get; } = new List<string>();
        public void ByOne(string code) { Codes.Add(code); }
    }

    public class FakeReportFilter : FakeFilter
    {
    }

    public enum FakeMode { One, Two }

    public class FakeCriteria
    {
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public bool Active { get; set; }
        public int Max { get; set; }
        public FakeMode Mode { get; set; }
        public string Label { get; set; }
        public object Since { get; set; }
        public int Fixed { get { return 1; } }
        public FakeFilter ItemFilter { get; } = new FakeFilter();
    }

    public class FakeStockFormHelper
    {
        public FakeStockFormHelper(FakeUserSession session) { }
        public FakeCriteria Criteria { get; } = new FakeCriteria();
        public DateTime[] Inquired { get; private set; }
        public DataSet ResultDataSet { get; private set; }
        public string Name { get { return "stock"; } }

        public void Inquire(DateTime from, DateTime to)
        {
            Inquired = new[] { from, to };
            ResultDataSet = new DataSet();
        }
    }

    public class FakeFactoryFormHelper : FakeStockFormHelper
    {
        private FakeFactoryFormHelper(FakeUserSession session) : base(session) { }
        public static FakeFactoryFormHelper Create(FakeUserSession session) { return new FakeFactoryFormHelper(session); }
    }

    public class FakeNoInquireFormHelper
    {
        public FakeNoInquireFormHelper(FakeUserSession session) { }
        public FakeCriteria Criteria { get; } = new FakeCriteria();
        public DataSet ResultDataSet { get; } = new DataSet();
    }

    public class FakeThrowingFormHelper
    {
        public FakeThrowingFormHelper(FakeUserSession session) { }
        public FakeCriteria Criteria { get; } = new FakeCriteria();
        public DataSet ResultDataSet { get; } = new DataSet();
        public void Inquire(DateTime from, DateTime to) { throw new InvalidOperationException("boom"); }
    }

    class FakeHiddenFormHelper : FakeStockFormHelper
    {
        public FakeHiddenFormHelper(FakeUserSession session) : base(session) { }
    }

    public class FakeAgingCriteria
    {
        public DateTime ReportDate { get; set; }
        public bool IncludeZeroBalance { get; set; }
        public FakeReportFilter CreditorFilter { get; } = new FakeReportFilter();
    }

    public class FakeAgingNoConstructorCriteria : FakeAgingCriteria
    {
        public FakeAgingNoConstructorCriteria(int kind) { }
    }

    public class FakeAging
    {
        private FakeAging() { }
        public static FakeAging Create(FakeUserSession session) { return new FakeAging(); }
        public object[] Inquired { get; private set; }
        public DataSet ResultDataSet { get; private set; }

        public void Inquire(FakeAgingCriteria criteria) { Done(criteria); }
        public void Inquire(DateTime asAt, bool outstandingOnly, string note) { Done(asAt, outstandingOnly, note); }
        public void Inquire() { Done(); }
        public void Inquire(DateTime from, DateTime to, DataTable debtors) { Done(from, to, debtors); }

        void Done(params object[] arguments)
        {
            Inquired = arguments;
            ResultDataSet = new DataSet();
        }
    }
}

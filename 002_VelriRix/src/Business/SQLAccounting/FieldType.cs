namespace VelriRix.Business.SQLAccounting
{
    public enum FieldType { Text, Integer, Date, Binary, Currency, List }
}

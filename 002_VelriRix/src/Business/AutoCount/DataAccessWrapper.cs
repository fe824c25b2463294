/*
 * Wraps data access for a reference type T through New, GetByKey and Save, each of which returns
 * default(T), which is null here.
 */
using AutoCount.ARAP.APCN;
using AutoCount.DAL;

namespace VelriRix.Business.AutoCount {
    public class DataAccessWrapper<T> where T : class {

        public T New() {
            if (typeof(T) == typeof(APCNEntity)) {
            }
            return default(T);
        }

        public T GetByKey(long key) {
            return default(T);
        }

        public T Save() {
            return default(T);
        }
    }
}

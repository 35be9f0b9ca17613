/*
 * Collects string and int pairs from several threads under a lock on the instance. GetList returns
 * a copy, so callers can iterate while adds continue.
 */
using System.Collections.Generic;

namespace Core {
	internal class ListHolder {
		readonly List<KeyValuePair<string, int>> _list;

		public ListHolder() {
			_list = new List<KeyValuePair<string, int>>();
		}

		public void Add(string s, int i) {
			lock (this)
				_list.Add(new KeyValuePair<string, int>(s, i));
		}

		public List<KeyValuePair<string, int>> GetList() {
			lock (this) {
				return new List<KeyValuePair<string, int>>(_list);
			}
		}
	}
}

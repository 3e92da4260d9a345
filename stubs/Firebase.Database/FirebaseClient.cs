// Stand-in for the Firebase Realtime Database client package, which is not served here: only the
// members Buzzer calls. It speaks the database's REST protocol (JSON on <path>.json, and the event
// stream) to the server named by the base address.
using Firebase.Database.Query;

namespace Firebase.Database
{
    public class FirebaseClient
    {
        internal HttpClient Http { get; }

        public FirebaseClient(string baseUrl)
        {
            Http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/") };
        }

        public ChildQuery Child(string resourceName)
        {
            return new ChildQuery(this, resourceName);
        }
    }

    public class FirebaseObject<T>
    {
        internal FirebaseObject(string key, T obj)
        {
            Key = key;
            Object = obj;
        }

        public string Key { get; }
        public T Object { get; }
    }
}

namespace Firebase.Database.Streaming
{
    public enum FirebaseEventType
    {
        InsertOrUpdate,
        Delete
    }

    public class FirebaseEvent<T> : FirebaseObject<T>
    {
        internal FirebaseEvent(string key, T obj, FirebaseEventType eventType) : base(key, obj)
        {
            EventType = eventType;
        }

        public FirebaseEventType EventType { get; }
    }
}

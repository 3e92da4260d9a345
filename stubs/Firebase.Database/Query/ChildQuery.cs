// Stand-in for the Firebase Realtime Database client package (see FirebaseClient.cs).
using System.Reactive.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Firebase.Database.Streaming;

namespace Firebase.Database.Query
{
    public class ChildQuery
    {
        private readonly FirebaseClient client;
        private readonly string path;

        internal ChildQuery(FirebaseClient client, string path)
        {
            this.client = client;
            this.path = path;
        }

        public ChildQuery Child(string resourceName)
        {
            return new ChildQuery(client, path + "/" + resourceName);
        }

        /// <summary>
        /// Adds the object under a new key that the server makes, in time order.
        /// </summary>
        public async Task<FirebaseObject<T>> PostAsync<T>(T obj, bool generateKeyOffline = true)
        {
            // generateKeyOffline is ignored and the server makes the key; in the library, true
            // makes the key on the client and writes with PUT.
            string answer = await SendAsync(HttpMethod.Post, JsonSerializer.Serialize(obj)).ConfigureAwait(false);
            return new FirebaseObject<T>((string)JsonNode.Parse(answer)["name"], obj);
        }

        public Task DeleteAsync()
        {
            return SendAsync(HttpMethod.Delete, null);
        }

        /// <summary>
        /// Reads the node once: null where it is missing; a value that is not a T throws.
        /// </summary>
        public async Task<T> OnceSingleAsync<T>()
        {
            return JsonSerializer.Deserialize<T>(await SendAsync(HttpMethod.Get, null).ConfigureAwait(false));
        }

        /// <summary>
        /// Listens to the node: each child there, then each child that is added, changed or removed.
        /// A dropped stream is opened again until the subscription is disposed.
        /// </summary>
        public IObservable<FirebaseEvent<T>> AsObservable<T>()
        {
            return Observable.Create<FirebaseEvent<T>>(async (observer, cancel) =>
            {
                while (!cancel.IsCancellationRequested)
                {
                    try
                    {
                        using var request = new HttpRequestMessage(HttpMethod.Get, path + ".json");
                        request.Headers.Accept.ParseAdd("text/event-stream");
                        using var response = await client.Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false);
                        response.EnsureSuccessStatusCode();
                        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false));
                        string line;
                        while ((line = await reader.ReadLineAsync(cancel).ConfigureAwait(false)) != null)
                        {
                            if (line.StartsWith("data: "))
                            {
                                Raise(observer, JsonNode.Parse(line.Substring(6)));
                            }
                        }
                    }
                    catch (Exception ex) when (ex is HttpRequestException or IOException && !cancel.IsCancellationRequested)
                    {
                    }
                    await Task.Delay(1000, cancel).ConfigureAwait(false);
                }
            });
        }

        private static void Raise<T>(IObserver<FirebaseEvent<T>> observer, JsonNode put)
        {
            string at = (string)put["path"];
            JsonNode data = put["data"];
            if (at != "/")
            {
                var eventType = data == null ? FirebaseEventType.Delete : FirebaseEventType.InsertOrUpdate;
                observer.OnNext(new FirebaseEvent<T>(at.Trim('/'), data == null ? default : data.Deserialize<T>(), eventType));
            }
            else if (data is JsonObject children)
            {
                foreach (var child in children)
                {
                    observer.OnNext(new FirebaseEvent<T>(child.Key, child.Value.Deserialize<T>(), FirebaseEventType.InsertOrUpdate));
                }
            }
        }

        private async Task<string> SendAsync(HttpMethod method, string json)
        {
            try
            {
                using var request = new HttpRequestMessage(method, path + ".json");
                if (json != null)
                {
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }
                using var response = await client.Http.SendAsync(request).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                // The library throws FirebaseException here; this stub throws a plain Exception
                // with the HttpRequestException inside.
                throw new Exception($"Firebase request {method} {path} failed.", ex);
            }
        }
    }
}

// Stand-in for the Firebase Realtime Database server, which can't be had here.
// Start: dotnet run --project stubs/RealtimeDatabase -- --urls http://127.0.0.1:PORT
RealtimeDatabase.Create(args).Run();

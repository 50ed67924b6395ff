using System;
using System.Globalization;
using System.Reflection;
using System.Threading;
using Online;
using Xunit;

/// <summary>
/// The online part's transactions and workers, called directly: the part stays switched off, so
/// nothing is sent; a reply is handed to a transaction as if it had come from the server.
/// </summary>
public class OnlineTests
{
	const BindingFlags INSTANCE = BindingFlags.Instance | BindingFlags.NonPublic;

	static OnlineTests()
	{
		// As TheGame opens it; the device id is then empty and its fetch waits in the queue.
		TheOnline.Open("http://scores.example/bs/");
	}

	[Fact]
	public void AScoresTimeIsPostedWithAPointWhateverTheDevicesCulture()
	{
		CultureInfo culture = Thread.CurrentThread.CurrentCulture;
		Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
		try
		{
			var post = new PostHighScore("Ada", 1, 12.5f, "fr");
			string vars = (string)typeof(PostHighScore).GetProperty("postVars", INSTANCE).GetValue(post);
			Assert.Equal("name=Ada&level=1&time=12.5&id=&lang=fr", vars);
		}
		finally
		{
			Thread.CurrentThread.CurrentCulture = culture;
		}
	}

	[Fact]
	public void ASignInReplyThatMarksTheDeviceBannedIsKept()
	{
		var signIn = new SignIn("device");
		typeof(Transaction).GetField("m_responseString", INSTANCE).SetValue(signIn, "<response><result>0</result><banned>1</banned></response>");
		typeof(Transaction).GetField("m_state", INSTANCE).SetValue(signIn, Transaction.State.CONCLUDED);
		typeof(Transaction).GetMethod("HandleConcluded", INSTANCE).Invoke(signIn, null);
		Assert.True(signIn.succeeded);
		Assert.True(signIn.banned);
	}

	[Fact]
	public void TwoTransactionsDelayedToTheSameTimeAreBothKeptByEitherWorker()
	{
		DateTime due = DateTime.Now.AddHours(1);
		Type threaded = typeof(TheOnline).Assembly.GetType("Online.Worker");
		foreach (object worker in new[] { new SingleThreadWorker(), Activator.CreateInstance(threaded, 30) })
		{
			try
			{
				MethodInfo delay = worker.GetType().GetMethod("Delay", INSTANCE);
				delay.Invoke(worker, new object[] { new LevelLog(1, 10f), due });
				delay.Invoke(worker, new object[] { new LevelLog(2, 10f), due });
				Assert.Equal(2, ((System.Collections.ICollection)worker.GetType().GetField("m_delayed", INSTANCE).GetValue(worker)).Count);
			}
			finally
			{
				// The threaded worker's thread runs until Term.
				worker.GetType().GetMethod("Term", INSTANCE).Invoke(worker, null);
			}
		}
	}

	[Fact]
	public void ATransactionWaitingBehindASignInThatIsRetriedFromItsCompletionStillCompletes()
	{
		var worker = (SingleThreadWorker)typeof(TheOnline).GetField("m_worker", INSTANCE).GetValue(TheOnline.instance);
		var signIn = new SignIn("device");
		signIn.OnCompleteEvent += (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), typeof(TheOnline).GetMethod("CheckSignIn", BindingFlags.Static | BindingFlags.NonPublic));
		var post = new PostHighScore("Ada", 1, 12.5f, "fr");
		bool completed = false;
		post.OnCompleteEvent += (sender, args) => completed = true;
		signIn.process();
		post.process();
		// Switched off, a transaction fails as it is issued and completes on the next tick; the
		// failed sign-in is then retried from its completion handler, 10 s later.
		for (int i = 0; i < 10 && !completed; ++i) typeof(SingleThreadWorker).GetMethod("Tick", INSTANCE).Invoke(worker, null);
		signIn.abort();
		Assert.True(completed);
	}
}

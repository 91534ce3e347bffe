/*
 * Registers an account with a plain GET. Its query string carries the email, password, a fixed
 * "wp7" channel, the stored purchase details and the locale added by the base class, and
 * RegisterHandler parses the reply.
 */
using System.Collections.Generic;
using System.IO.IsolatedStorage;

namespace CardsWithMe
{
	public class RegisterAction : ForegroundAction
	{
		public static RegisterAction Create(string email, string password)
		{
			D.Func();
			Dictionary<string, string> parameters =
				new Dictionary<string, string>();
			parameters.Add("email", email);
			parameters.Add("password", password);
			parameters.Add("channel", "wp7");
			parameters.Add("order_id", BillingModel.OrderId);
			parameters.Add("purchase_time", BillingModel.PurchaseTime.ToString());
			return new RegisterAction(parameters);
		}
		
		private RegisterAction(Dictionary<string, string> parameters) : base("register", parameters)
		{
		}
		
		protected override void DoRun()
		{
			D.Func();
			Get(ActionUrl());
		}
		
		protected override WebHandler WebHandler()
		{
			return new RegisterHandler(Parameters);
		}
	}
}

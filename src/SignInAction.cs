/*
 * Sends the sign_in action as a GET that carries the email and password. Create builds the
 * parameter dictionary, the private constructor passes the action name to the base class, and
 * WebHandler gives each reply a SignInHandler over the same parameters.
 */
using System;
using System.Collections.Generic;

namespace CardsWithMe
{
    public class SignInAction : ForegroundAction
    {
        public static SignInAction Create(String email, String password)
        {
            D.Func();

            var parameters = new Dictionary<String, String>();
            parameters.Add("email", email);
            parameters.Add("password", password);
            return new SignInAction(parameters);
        }

        private SignInAction(Dictionary<String, String> parameters) : base("sign_in", parameters)
        {
        }

        protected override void DoRun()
        {
            D.Func();

            Get(ActionUrl());
        }

        protected override WebHandler WebHandler()
        {
            return new SignInHandler(Parameters);
        }
    }
}

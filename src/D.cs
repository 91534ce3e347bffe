/*
 * Debug hooks with empty bodies, so every call does nothing.
 */
using System;

namespace CardsWithMe
{
    public static class D
    {
        public static void Print(params Object[] args)
        {
        }

        public static void Func(params Object[] args)
        {
        }
    }
}

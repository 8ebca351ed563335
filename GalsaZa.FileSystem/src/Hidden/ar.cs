// Hidden strings of the licence check. The text of each accessor is hidden from a reader and is
// not written here: by the owner's rule each accessor returns its own name (see DESIGN.md).
namespace al
{
    internal static class ar
    {
        public static string B() => nameof(B);
        public static string C() => nameof(C);
        public static string D() => nameof(D);
        public static string L() => nameof(L);
        public static string M() => nameof(M);
        public static string N() => nameof(N);
        public static string O() => nameof(O);
        public static string P() => nameof(P);
        public static string Q() => nameof(Q);
        public static string R() => nameof(R);
        public static string S() => nameof(S);
        public static string T() => nameof(T);
        public static string U() => nameof(U);
        public static string V() => nameof(V);
        public static string W() => nameof(W);
        public static string X() => nameof(X);
        public static string Y() => nameof(Y);
        public static string Z() => nameof(Z);
        public static string a() => nameof(a);
        public static string aA() => nameof(aA);
        public static string aB() => nameof(aB);
        public static string aC() => nameof(aC);
        public static string aD() => nameof(aD);
        public static string aE() => nameof(aE);
        public static string aF() => nameof(aF);
        public static string aG() => nameof(aG);
        public static string aH() => nameof(aH);
        public static string aa() => nameof(aa);
        public static string ab() => nameof(ab);
        public static string ac() => nameof(ac);
        public static string ad() => nameof(ad);
        public static string ae() => nameof(ae);
        public static string af() => nameof(af);
        public static string ag() => nameof(ag);
        public static string b() => nameof(b);
        public static string c() => nameof(c);
        public static string d() => nameof(d);
        public static string l() => nameof(l);
        public static string m() => nameof(m);
        public static string n() => nameof(n);
        public static string o() => nameof(o);
        public static string p() => nameof(p);
        public static string q() => nameof(q);
        public static string r() => nameof(r);
        public static string s() => nameof(s);
        public static string t() => nameof(t);
        public static string u() => nameof(u);
        public static string v() => nameof(v);
        public static string w() => nameof(w);
        public static string x() => nameof(x);
        public static string y() => nameof(y);
        public static string z() => nameof(z);
    }
}

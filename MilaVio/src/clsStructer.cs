using System;
using System.Data.SqlClient;
namespace MilaVio
{
    public class clsStructer
    {
        /// <summary>
        /// نوع حساب
        /// </summary>
        public struct AcTypeInfo
        {
            /// <summary>
            /// رقم نوع الحساب
            /// </summary>
            public int AccType;
            /// <summary>
            /// كود نوع الحساب في حسابات المصرف المركزي
            /// </summary>
            public int CustType;
            /// <summary>
            /// كود نوع الحساب في حسابات المصرف المركزي
            /// </summary>
            public int CustClass;
            /// <summary>
            /// شكل الحساب
            /// </summary>
            public int Sc06;
            /// <summary>
            /// الاستفادة من الفوائد
            /// </summary>
            public int Sc16;
        }
        /// <summary>
        /// معلومات الحساب
        /// </summary>
        public struct Account
        {
            /// <summary>
            ///الرقم المرجعي
            /// </summary>
            public string AccNum;
            /// <summary>
            /// اسم العميل الكامل
            /// </summary>
            public string Name;
            /// <summary>
            ///العملة
            /// </summary>
            public int CCy;
            /// <summary>
            /// اسم العملة
            /// </summary>
            public string CCY_Desc;
            /// <summary>
            /// الاسم المختصر للعملة
            /// </summary>
            public string CCY_Short;
            /// <summary>
            /// نوع الحساب
            /// </summary>
            public int Ac_Type;
            /// <summary>
            /// وصف نوع الحساب
            /// </summary>
            public string Ac_Type_Desc;
            /// <summary>
            /// تصنيف العميل من حيث داخلي او خارجي او مصرف مركزي
            /// </summary>
            public int Cust_Type;
            /// <summary>
            /// الشركة
            /// </summary>
            internal int SC07;
            /// <summary>
            ///وصف تصنيف العميل من حيث داخلي او خارجي او مصرف مركزي
            /// </summary>
            public string Cust_Type_Desc;
            /// <summary>
            /// تصنيف العميل وهو قيراط الحساب
            /// </summary>
            public int Cust_Class;
            /// <summary>
            /// شكل الحساب
            /// </summary>
            internal int SC25;
            /// <summary>
            /// وصف تصنيف العميل وهو قيراط الحساب
            /// </summary>
            public string Cust_Class_Desc;
            /// <summary>
            /// حالة الحساب
            /// </summary>
            public int Ac_State;
            /// <summary>
            /// بيان نهائي للحساب
            /// </summary>
            public int Ac_Confirm;
            /// <summary>
            /// الرصيد المتاح
            /// </summary>
            public object Av_Balance;
            /// <summary>
            /// الرصيد جاري
            /// </summary>
            public object Balance;
            /// <summary>
            /// رصيد التسهيلات
            /// </summary>
            public object Faci_Limit;
            /// <summary>
            /// رصيد الحجوزات
            /// </summary>
            public object Reserved;
            /// <summary>
            /// رقم الصنف
            /// </summary>
            public long Sign_Id;
            /// <summary>
            /// صيغة العملة
            /// </summary>
            public string CCYFormat;
            /// <summary>
            /// قوة العملة مثال 100 100
            /// </summary>
            public long Power;
            /// <summary>
            /// رقم الحساب المصرفي
            /// </summary>
            public long AccId;
            /// <summary>
            /// فرع الحساب
            /// </summary>
            public int Branch;
            /// <summary>
            /// عدد الدفاتر المسترجعة
            /// </summary>
            public int Nots;
            /// <summary>
            /// تصفير كل الارصدة في الحسابات الجارية من اجل التسوية
            /// </summary>
            public long Clearans;
            /// <summary>
            /// رقم موحد لاسم العميل من اجل الحماية
            /// </summary>
            public int Acc_Hide;

            /// <summary>
            /// اسم العميل بالانكليزي
            /// </summary>
            public string LatinName;
            /// <summary>
            /// هل من الحسابات الخارجية
            /// </summary>
            public bool IsRemote;
            /// <summary>
            /// تاريخ العمل
            /// </summary>
            public string Business_Date;
            /// <summary>
            /// الرقم الوطني
            /// </summary>
            public string Nat_Id;
            /// <summary>
            /// الهاتف الخليوي
            /// </summary>
            public string Mobile;
            /// <summary>
            /// البريد الالكتروني
            /// </summary>
            public string Email;
            /// <summary>
            /// على الانترنت
            /// </summary>
            public int RemoteState;
            /// <summary>
            /// اقفال الحساب يومي
            /// </summary>
            public int EODState;
            /// <summary>
            /// رقم الحساب في زاجل
            /// </summary>
            public string ZajelId;
            /// <summary>
            /// كلمة المرور في زاجل
            /// </summary>
            public string ZajelPass;
            /// <summary>
            /// تصفير الرصيد الحالي داخل المقاصة
            /// </summary>
            public int ZeroClearance;
            /// <summary>
            /// جنس العميل
            /// </summary>
            public int Gender;
            /// <summary>
            /// جنسية العميل
            /// </summary>
            public string Nat_Desc;
            /// <summary>
            /// تاريخ الاقفال
            /// </summary>
            public string Ac_StateDate;
            /// <summary>
            /// تاريخ الافتتاح
            /// </summary>
            public string OpenDate;
            public string BDate;

            /// <summary>
            /// الصفة المالية
            /// </summary>
            public string ZajelAttrib;
            /// <summary>
            /// موقع
            /// </summary>
            public string ZajelWebId;
            /// <summary>
            /// فاكس
            /// </summary>
            public string Fax;

        }//Account
        /// <summary>
        /// الارصدة
        /// </summary>
        public struct Balances
        {
            /// <summary>
            /// رصيد الحساب
            /// </summary>
            public long Balance;
            /// <summary>
            /// رصيد التسهيلات
            /// </summary>
            public long Faci;
            /// <summary>
            /// رصيد الحجز
            /// </summary>
            public long Resirve;
        }

        /// <summary>
        /// معلومات العملة
        /// </summary>
        public struct CCY
        {
            /// <summary>
            /// رقم العملة
            /// </summary>
            public int Id;
            /// <summary>
            /// اسم العملة
            /// </summary>
            public string Name;
            /// <summary>
            /// الشكل
            /// </summary>
            public string Format;
            /// <summary>
            /// قوة العملة مثال 100 100
            /// </summary>
            public long Power;
            /// <summary>
            /// رمز العملة
            /// </summary>
            public string symbol;

        }
        /// <summary>
        /// الاسماء
        /// </summary>
        public struct Names
        {
            /// <summary>
            /// الاسم
            /// </summary>
            public string Name;
            /// <summary>
            /// الاسم الانكليزي
            /// </summary>
            public string Latin_Name;
            /// <summary>
            /// الاسم القصير
            /// </summary>
            public string Nickname;
        }
        /// <summary>
        /// تعليمات الصرف الدائم
        /// </summary>
        public struct StandigOrder
        {
            /// <summary>
            /// رقم التعليمة
            /// </summary>
            public long SO_Id;
            /// <summary>
            /// الاولوية
            /// </summary>
            public long SO_Priority;
            /// <summary>
            /// رقم العقد
            /// </summary>
            public long SO_Contract_Id;
            /// <summary>
            /// رقم الحساب المستفيد
            /// </summary>
            public long SO_AccId;
            /// <summary>
            /// الرقم المرجعي للحساب المستفيد
            /// </summary>
            public string Ma_AcNum;
            /// <summary>
            /// الاسم للحساب المستفيد
            /// </summary>
            public string Ma_Name;
            /// <summary>
            /// رقم الحساب المدين
            /// </summary>
            public long SO_AccId2;
            /// <summary>
            /// وصف العملية
            /// </summary>
            public string SO_Desc;
            /// <summary>
            /// المبلغ الاول
            /// </summary>
            public long SO_FirstAmount;
            /// <summary>
            /// المبلغ الدوري
            /// </summary>
            public long SO_RegularAmount;
            /// <summary>
            /// المبلغ الاخير
            /// </summary>
            public long SO_FinalAmount;
            /// <summary>
            /// تاريخ البدء
            /// </summary>
            public DateTime SO_StartDate;
            /// <summary>
            /// تاريخ الانتهاء
            /// </summary>
            public DateTime SO_EndDate;
            /// <summary>
            /// اخر عملية
            /// </summary>
            public DateTime SO_LastAction;
            /// <summary>
            /// عدد العمليات الناجحة
            /// </summary>
            public int SO_SuccessfulConter;
            /// <summary>
            /// الفترات
            /// </summary>
            public int SO_Frequency;
            /// <summary>
            /// رقم التعليمة الدائنة
            /// </summary>
            public int SO_TRCode;
            /// <summary>
            /// مبلغ الحوالة
            /// </summary>
            public long SO_TRAmount;
            /// <summary>
            /// الرصيد الاصلي
            /// </summary>
            public long SO_Balance;
            /// <summary>
            /// الرصيد الحالي
            /// </summary>
            public long SO_CurBalance;
            /// <summary>
            /// حالة العقد
            /// </summary>
            public int SO_State;
            /// <summary>
            /// توقف العمل بالعقد
            /// </summary>
            public int SO_Pause;
            /// <summary>
            /// كود عمولة العملية
            /// </summary>
            public int SO_Charg_Code;
            /// <summary>
            /// كود عمولة العملية
            /// </summary>
            public string SO_Tier;
            /// <summary>
            /// فعل العملية
            /// </summary>
            public int SO_Action;
            /// <summary>
            /// عملة حساب المدين
            /// </summary>
            public int Ma_Ccy;
            /// <summary>
            /// تعليمة خصم من حساب المدين
            /// </summary>
            public int SO_DbtTrCode;
            /// <summary>
            /// وصف تعليمة خصم من حساب المدين
            /// </summary>
            public string SO_DbtDesc;
            /// <summary>
            /// فعالية الامر تجاه مخرجات التحويل
            /// </summary>
            public int SO_App;
            /// <summary>
            /// تحويل الحجز الى حوالة
            /// </summary>
            public int SO_ChangRes_to_Tras;
            /// <summary>
            /// حساب عمولة العملية
            /// </summary>
            public long SO_Charg_AccId;
            /// <summary>
            /// مقدار العملية
            /// </summary>
            public long SO_Charg_Amount;
        }

        public struct RunOrder
        {
            internal long AccId;
            internal long Amount;
            internal int TransCode;
            internal DateTime ValDate;
            internal int AcState;
        }

        public struct Transaction_Account
        {
            public long AccId;
            public long Amount;
            public int CCY;
            public DateTime DateValue;
            public string Description;
            public int TrCode;
            public string Ref_Id;
            public int BranchId;
            public long Chequ;
            public int Func;
            public bool IgnoreBalance;
        }

        /// <summary>
        /// متغيرات عامة
        /// </summary>
        public  struct structVars
        {
            public SqlConnection p_Conn; 

            /// <summary>
            /// هل الدخول المباشر مفعل
            /// </summary>
            public bool p_CheckPass;
            /// <summary>
            /// كود الدخول المباشر
            /// </summary>
            public string Const_ChekPass;
            /// <summary>
            /// اسم المستخدم
            /// </summary>
            public string SQL_Username;
            /// <summary>
            /// كلمة المرور
            /// </summary>
            public string SQL_Password;
            /// <summary>
            ///مفتاح التشفير
            /// </summary>
            public string p_secKey;
            /// <summary>
            /// استثناءات الخروج
            /// </summary>
            public string Exclude_App;
            /// <summary>
            /// الجلسة
            /// </summary>
            public string p_Session_Id;
            /// <summary>
            ///  صيغة العملة
            /// </summary>
            public string CY_FORMAT;
            /// <summary>
            /// تاريخ العمل
            /// </summary>
            public DateTime p_Business_Date;
            /// <summary>
            /// تاريخ العمل السابق
            /// </summary>
            public DateTime p_PrevBusiness_Date;
            /// <summary>
            /// اسم المصرف
            /// </summary>
            public string p_Bank_Name;
            /// <summary>
            /// اسم الفرع
            /// </summary>
            public string p_Branch_Name;
            /// <summary>
            /// رقم الفرع
            /// </summary>
            public int p_Branch_Id;
            /// <summary>
            /// منطقة المقاصة
            /// </summary>
            public int p_Branch_ClearanceZone;
            /// <summary>
            /// رقم المصرف
            /// </summary>
            public int p_Bank_Id;
            /// <summary>
            /// نوع المصرف
            /// </summary>
            public string p_Branch_Type;
            /// <summary>
            /// العملة الافتراضية
            /// </summary>
            public int p_DefCurrency;
            /// <summary>
            /// قوة العملة مثال 100 100
            /// </summary>
            public int p_DefCurrency_Power;
            /// <summary>
            /// صيغة العملة مثال يو اس دولار
            /// </summary>
            public string p_DefCurrency_Format;
            /// <summary>
            /// رمز العملة
            /// </summary>
            public string p_DefCurrency_Symbol;
            /// <summary>
            /// هل القروض محسوبة في الحساب الجاري
            /// </summary>
            public bool p_Mode_Loans;
            /// <summary>
            /// قيد اقفال الحسابات
            /// </summary>
            public int p_Tr_Balance;
            /// <summary>
            /// هل السحب على المكشوف في الحساب الجاري
            /// </summary>
            public bool p_Mode_OverDraft_Cash;
            /// <summary>
            /// اسم خدمة الطباعة
            /// </summary>
            public string p_WS_Id;
            /// <summary>
            /// حالة اقفال اليوم
            /// </summary>
            public int p_EodFlag;
            /// <summary>
            /// العمل الحي
            /// </summary>
            public bool p_Live;

            /// <summary>
            /// النظام اسلامي
            /// </summary>
            public bool p_Mode_Islamic;
            /// <summary>
            /// اسم السيرفر
            /// </summary>
            public string p_Server;
            /// <summary>
            /// نوع الصك
            /// </summary>
            public int p_Mod_CheckChq;
            /// <summary>
            /// تحويل دائن
            /// </summary>
            public int p_Tr_Credit;
            /// <summary>
            /// تحويل مدين
            /// </summary>
            public int p_Tr_Debit;
            /// <summary>
            /// كود الحجز على الصرف الدائم
            /// </summary>
            public int p_Res_StandOrder;
            /// <summary>
            /// معلومات قواعد البيانات المسموح الاتصال بها
            /// </summary>
            public string[,] p_Dbases_Array;
            /// <summary>
            /// قاعدة البيانات الحالية
            /// </summary>
            public string p_Database_Current;
            /// <summary>
            /// قاعدة البيانات العاملة
            /// </summary>
            public string p_Database_Live;
            /// <summary>
            /// قاعدة البيانات العاملة
            /// </summary>
            public string p_Database_Sign;
            /// <summary>
            /// قاعدة البيانات العاملة
            /// </summary>
            public string p_Database_HS;
            /// <summary>
            /// قاعدة البيانات العاملة
            /// </summary>
            public string p_Database_LCS;
            /// <summary>
            /// قاعدة البيانات العاملة
            /// </summary>
            public string p_Database_PK;
            /// <summary>
            /// قاعدة البيانات السابقة
            /// </summary>
            public string p_Database_Prev;
            /// <summary>
            /// رقم المستخدم الحالي
            /// </summary>
            public int p_Current_User_Id;
            /// <summary>
            /// اسم الدخول
            /// </summary>
            public string p_Current_User_LoginName;
            /// <summary>
            /// الاسم
            /// </summary>
            public string p_Current_User_Name;
            /// <summary>
            /// سقف القرض
            /// </summary>
            public long p_Current_User_CLimit;
            /// <summary>
            /// سقف السحب على المكشوف
            /// </summary>
            public long p_Current_User_DLimit;
            /// <summary>
            /// سقف زيادة التسهيلات
            /// </summary>
            public long p_Current_User_FLimit;
            /// <summary>
            /// عمل متعدد الفروع
            /// </summary>
            public bool p_Current_User_MultiBranch;
            /// <summary>
            /// نشط
            /// </summary>
            public bool p_Current_User_Active;
            /// <summary>
            /// المجموعة
            /// </summary>
            public int p_Current_User_GroupId;
            /// <summary>
            /// الرقم المرجعي
            /// </summary>
            public string p_Current_User_Acc_Num;
            /// <summary>
            /// رقم الحساب
            /// </summary>
            public long p_Current_User_AccId;
            /// <summary>
            /// مدير مجموعة الصلاحيات
            /// </summary>
            public bool p_Current_User_GropManager;
            /// <summary>
            /// مدير النظام
            /// </summary>
            public bool p_Current_User_BankManager;
            /// <summary>
            /// رقم حساب المدير
            /// </summary>
            public long p_Admin_Id;
            /// <summary>
            /// رقم التطبيق
            /// </summary>
            public int p_App_Id;
            /// <summary>
            /// رقم اللوق
            /// </summary>
            public long p_Log_Id;
            /// <summary>
            /// مصفوفة الريكورد
            /// </summary>
            public string[] RecordArray;
            /// <summary>
            /// عدد الريكودات
            /// </summary>
            public long RecordCount;
            /// <summary>
            /// عدد الفيلدات
            /// </summary>
            public long FieldCount;
            /// <summary>
            /// مهلة انقضاء النظام
            /// </summary>
            public int p_SystemTimeout;
            /// <summary>
            /// تاريخ العمل
            /// </summary>
            public DateTime p_Year_Start;
            /// <summary>
            /// تاريخ العمل
            /// </summary>
            public DateTime p_Year_End;
            /// <summary>
            /// مجلد اللوق للسيرفر
            /// </summary>
            public string Log_Path;
            /// <summary>
            /// تعديل الصورة للمستخدمين
            /// </summary>
            public long p_Mode_User_Edit;
            /// <summary>
            /// صلاحيات المكتبة مكررة
            /// </summary>
            public bool p_ObrilioLic;

            public int Mode_ChquType;
            public bool AutoBeginTrans;

            public double p_Transaction_AccountArray_Sum;
            public Transaction_Account[] Transaction_AccountArray;
            public bool p_Transaction_AccountArray_CheckCCy;
            public int p_LoResCode;

            public int p_TrLonD;

            public int p_TrLonIntr;
            /// <summary>
            /// وصف الخطأ
            /// </summary>
            public string p_Error_Desc;
            /// <summary>
            /// رقم الخطأ
            /// </summary>
            public long p_ErrorNumber;
            /// <summary>
            /// رقم الحساب
            /// </summary>
            public long p_ErrorAccId;

            public string p_Fina_Path;

            public bool p_ExecuteOk;

            public string mdb_ccTrusts;

            public bool p_Jornal_manual;

            public int p_verbos;

            public bool p_Is_System_User;

            public string[,] sysValueList;



        }//structVars

    }//clsStructer
}

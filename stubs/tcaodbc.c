/*
 * Stand-in for the native tcaodbc.dll that NativeDriver's DllImport lines name. That library and its
 * database cannot be had, so this one exports the same entry points with the parameter types
 * NativeDriver declares and hands each call on to unixODBC's driver manager (libodbc.so.2), loaded
 * with dlopen since its entry points carry the same names. It adapts only what differs: UTF-16
 * strings go to the W functions, 16- and 32-bit lengths are widened to SQLLEN/SQLULEN and back,
 * bound parameter indicators are widened from the caller's at execute time, and each environment
 * is set to ODBC 3.
 */
#include <dlfcn.h>
#include <pthread.h>
#include <stdlib.h>

typedef short SQLRETURN;
typedef void *SQLHANDLE;
typedef long SQLLEN;
typedef unsigned long SQLULEN;
typedef unsigned short SQLWCHAR;

#define SQL_HANDLE_ENV 1
#define SQL_HANDLE_STMT 3
#define SQL_ATTR_ODBC_VERSION 200
#define SQL_OV_ODBC3 3UL
#define SQL_DROP 1
#define SQL_RESET_PARAMS 3
#define SQL_OPT_TRACEFILE 105
#define SQL_TRANSLATE_DLL 106
#define SQL_CURRENT_QUALIFIER 109
#define SUCCEEDED(r) ((r) == 0 || (r) == 1)

/* The driver manager's entry point of that name, called with the arguments that follow. */
#define DM(name, ...) ((SQLRETURN (*)())entry(#name))(__VA_ARGS__)

static void *entry(const char *name)
{
	static void *odbc;
	if (odbc == NULL)
		odbc = dlopen("libodbc.so.2", RTLD_NOW | RTLD_LOCAL);
	void *fn = odbc ? dlsym(odbc, name) : NULL;
	if (fn == NULL)
		abort();
	return fn;
}

/* ODBC reads a bound parameter's indicator at execute time, so each binding keeps the caller's
   32-bit one and the SQLLEN that the driver manager reads, filled from it at each execute. */
struct binding
{
	SQLHANDLE hstmt;
	short ipar;
	int *caller;
	SQLLEN ind;
	struct binding *next;
};

static struct binding *bindings;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static SQLLEN *indicator(SQLHANDLE hstmt, short ipar, int *caller)
{
	struct binding *b;
	pthread_mutex_lock(&lock);
	for (b = bindings; b != NULL && (b->hstmt != hstmt || b->ipar != ipar); b = b->next)
		;
	if (b == NULL)
	{
		b = calloc(1, sizeof *b);
		b->hstmt = hstmt;
		b->ipar = ipar;
		b->next = bindings;
		bindings = b;
	}
	b->caller = caller;
	pthread_mutex_unlock(&lock);
	return &b->ind;
}

static void unbind(SQLHANDLE hstmt)
{
	pthread_mutex_lock(&lock);
	for (struct binding **p = &bindings; *p != NULL;)
	{
		struct binding *b = *p;
		if (b->hstmt == hstmt)
		{
			*p = b->next;
			free(b);
		}
		else
			p = &b->next;
	}
	pthread_mutex_unlock(&lock);
}

/* NativeDriver's catalog calls pass an empty string of length 0 where they name nothing, which
   ODBC spells NULL. */
static SQLWCHAR *named(SQLWCHAR *name, short cbName)
{
	return cbName == 0 ? NULL : name;
}

SQLRETURN SQLAllocHandle(short type, SQLHANDLE in, SQLHANDLE *out)
{
	SQLRETURN r = DM(SQLAllocHandle, type, in, out);
	if (type == SQL_HANDLE_ENV && SUCCEEDED(r))
		DM(SQLSetEnvAttr, *out, SQL_ATTR_ODBC_VERSION, (void *)SQL_OV_ODBC3, 0);
	return r;
}

SQLRETURN SQLSetEnvAttr(SQLHANDLE henv, int attr, void *value, int len)
{
	return DM(SQLSetEnvAttr, henv, attr, value, len);
}

SQLRETURN SQLSetConnectAttr(SQLHANDLE hdbc, int attr, void *value, int len)
{
	return DM(SQLSetConnectAttr, hdbc, attr, value, len);
}

SQLRETURN SQLConnect(SQLHANDLE hdbc, SQLWCHAR *dsn, short cbDsn, SQLWCHAR *uid, short cbUid, SQLWCHAR *pwd, short cbPwd)
{
	return DM(SQLConnectW, hdbc, dsn, cbDsn, uid, cbUid, pwd, cbPwd);
}

SQLRETURN SQLDriverConnect(SQLHANDLE hdbc, void *hwnd, SQLWCHAR *in, short cbIn, SQLWCHAR *out, short cbOutMax,
	short *pcbOut, short completion)
{
	return DM(SQLDriverConnectW, hdbc, hwnd, in, cbIn, out, cbOutMax, pcbOut, completion);
}

SQLRETURN SQLDisconnect(SQLHANDLE hdbc)
{
	return DM(SQLDisconnect, hdbc);
}

SQLRETURN SQLFreeHandle(short type, SQLHANDLE handle)
{
	if (type == SQL_HANDLE_STMT)
		unbind(handle);
	return DM(SQLFreeHandle, type, handle);
}

SQLRETURN SQLFreeStmt(SQLHANDLE hstmt, short option)
{
	if (option == SQL_DROP || option == SQL_RESET_PARAMS)
		unbind(hstmt);
	return DM(SQLFreeStmt, hstmt, option);
}

SQLRETURN SQLPrepare(SQLHANDLE hstmt, SQLWCHAR *sql, int cbSql)
{
	return DM(SQLPrepareW, hstmt, sql, cbSql);
}

SQLRETURN SQLExecute(SQLHANDLE hstmt)
{
	pthread_mutex_lock(&lock);
	for (struct binding *b = bindings; b != NULL; b = b->next)
		if (b->hstmt == hstmt)
			b->ind = *b->caller;
	pthread_mutex_unlock(&lock);
	return DM(SQLExecute, hstmt);
}

SQLRETURN SQLRowCount(SQLHANDLE hstmt, int *pcrow)
{
	SQLLEN n = 0;
	SQLRETURN r = DM(SQLRowCount, hstmt, &n);
	*pcrow = (int)n;
	return r;
}

SQLRETURN SQLNumResultCols(SQLHANDLE hstmt, short *pccol)
{
	return DM(SQLNumResultCols, hstmt, pccol);
}

SQLRETURN SQLNumParams(SQLHANDLE hstmt, short *pcpar)
{
	return DM(SQLNumParams, hstmt, pcpar);
}

SQLRETURN SQLGetStmtOption(SQLHANDLE hstmt, short option, int *value)
{
	SQLULEN n = 0;
	SQLRETURN r = DM(SQLGetStmtOption, hstmt, option, &n);
	*value = (int)n;
	return r;
}

SQLRETURN SQLSetStmtOption(SQLHANDLE hstmt, short option, int value)
{
	return DM(SQLSetStmtOption, hstmt, option, (SQLULEN)(unsigned int)value);
}

SQLRETURN SQLGetConnectOption(SQLHANDLE hdbc, short option, int *value)
{
	SQLULEN n = 0;
	SQLRETURN r = DM(SQLGetConnectOption, hdbc, option, &n);
	*value = (int)n;
	return r;
}

/* NativeDriver declares this entry point twice, with an int and with a pointer: only the string
   options take a pointer, so every other one keeps the low 32 bits. */
SQLRETURN SQLSetConnectOption(SQLHANDLE hdbc, short option, SQLULEN value)
{
	if (option != SQL_OPT_TRACEFILE && option != SQL_TRANSLATE_DLL && option != SQL_CURRENT_QUALIFIER)
		value = (unsigned int)value;
	return DM(SQLSetConnectOption, hdbc, option, value);
}

SQLRETURN SQLColAttributes(SQLHANDLE hstmt, short icol, short descType, void *desc, short cbDescMax, short *pcbDesc,
	int *pfDesc)
{
	SQLLEN n = 0;
	SQLRETURN r = DM(SQLColAttributes, hstmt, icol, descType, desc, cbDescMax, pcbDesc, &n);
	*pfDesc = (int)n;
	return r;
}

SQLRETURN SQLDescribeParam(SQLHANDLE hstmt, short ipar, short *sqlType, int *colDef, short *scale, short *nullable)
{
	SQLULEN n = 0;
	SQLRETURN r = DM(SQLDescribeParam, hstmt, ipar, sqlType, &n, scale, nullable);
	*colDef = (int)n;
	return r;
}

SQLRETURN SQLFetch(SQLHANDLE hstmt)
{
	return DM(SQLFetch, hstmt);
}

SQLRETURN SQLGetData(SQLHANDLE hstmt, short icol, short cType, void *value, int cbValueMax, int *pcbValue)
{
	SQLLEN n = 0;
	SQLRETURN r = DM(SQLGetData, hstmt, icol, cType, value, (SQLLEN)cbValueMax, &n);
	*pcbValue = (int)n;
	return r;
}

SQLRETURN SQLMoreResults(SQLHANDLE hstmt)
{
	return DM(SQLMoreResults, hstmt);
}

SQLRETURN SQLGetCursorName(SQLHANDLE hstmt, void *cursor, short cbCursorMax, short *pcbCursor)
{
	return DM(SQLGetCursorName, hstmt, cursor, cbCursorMax, pcbCursor);
}

SQLRETURN SQLBindParameter(SQLHANDLE hstmt, short ipar, short paramType, short cType, short sqlType, int colDef,
	short scale, void *value, int cbValueMax, int *pcbValue)
{
	SQLLEN *ind = indicator(hstmt, ipar, pcbValue);
	return DM(SQLBindParameter, hstmt, ipar, paramType, cType, sqlType, (SQLULEN)colDef, scale, value,
		(SQLLEN)cbValueMax, ind);
}

SQLRETURN SQLError(SQLHANDLE henv, SQLHANDLE hdbc, SQLHANDLE hstmt, char *state, int *nativeError, char *msg,
	short cbMsgMax, short *pcbMsg)
{
	return DM(SQLError, henv, hdbc, hstmt, state, nativeError, msg, cbMsgMax, pcbMsg);
}

SQLRETURN SQLStatistics(SQLHANDLE hstmt, SQLWCHAR *qualifier, short cbQualifier, SQLWCHAR *owner, short cbOwner,
	SQLWCHAR *table, short cbTable, short unique, short accuracy)
{
	return DM(SQLStatisticsW, hstmt, named(qualifier, cbQualifier), cbQualifier, named(owner, cbOwner), cbOwner, table, cbTable,
		unique, accuracy);
}

SQLRETURN SQLTransact(SQLHANDLE henv, SQLHANDLE hdbc, short type)
{
	return DM(SQLTransact, henv, hdbc, type);
}

SQLRETURN SQLProcedureColumns(SQLHANDLE hstmt, SQLWCHAR *qualifier, short cbQualifier, SQLWCHAR *owner, short cbOwner,
	SQLWCHAR *proc, short cbProc, SQLWCHAR *column, short cbColumn)
{
	return DM(SQLProcedureColumnsW, hstmt, named(qualifier, cbQualifier), cbQualifier, named(owner, cbOwner), cbOwner, proc,
		cbProc, named(column, cbColumn), cbColumn);
}

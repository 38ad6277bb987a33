/*
 * Stand-in for the OpenSSL 1.0 entry points that OpenSSL 3 no longer exports, loaded by Mono for
 * OpenSslNative's DllImport("libssl"). It is linked to OpenSSL 3, so every other function is
 * OpenSSL 3's own. Build: gcc -shared -fPIC -o libssl.so libssl.c -l:libssl.so.3 -l:libcrypto.so.3
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <openssl/ssl.h>

#undef SSL_library_init
#undef SSL_load_error_strings
#undef SSLv23_server_method
#undef SSL_CTX_set_tmp_rsa_callback
#undef CRYPTO_num_locks
#undef CRYPTO_set_locking_callback
#undef CRYPTO_set_id_callback

int SSL_library_init(void)
{
    return OPENSSL_init_ssl(0, NULL);
}

void SSL_load_error_strings(void)
{
    OPENSSL_init_ssl(OPENSSL_INIT_LOAD_SSL_STRINGS | OPENSSL_INIT_LOAD_CRYPTO_STRINGS, NULL);
}

const SSL_METHOD *SSLv23_server_method(void)
{
    return TLS_server_method();
}

/* OpenSSL 3 never asks for a temporary RSA key. */
void SSL_CTX_set_tmp_rsa_callback(SSL_CTX *ctx, void *callback)
{
}

/* 3 is OpenSSL 1.0's SSL_ST_OK. */
int SSL_state(const SSL *ssl)
{
    return SSL_is_init_finished(ssl) ? 3 : (int)SSL_get_state(ssl);
}

/* OpenSSL 1.1 and later lock by themselves: one lock, and the callbacks are not used. */
int CRYPTO_num_locks(void)
{
    return 1;
}

void CRYPTO_set_locking_callback(void *callback)
{
}

void CRYPTO_set_id_callback(void *callback)
{
}

/* OpenSSL 3 ignores SSL_CTRL_OPTIONS (32); every other command goes on to OpenSSL 3. */
long SSL_CTX_ctrl(SSL_CTX *ctx, int cmd, long larg, void *parg)
{
    static long (*next)(SSL_CTX *, int, long, void *);
    if (cmd == 32)
        return (long)SSL_CTX_set_options(ctx, (uint64_t)larg);
    if (next == NULL)
        next = (long (*)(SSL_CTX *, int, long, void *))dlsym(RTLD_NEXT, "SSL_CTX_ctrl");
    return next(ctx, cmd, larg, parg);
}

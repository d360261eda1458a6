<?php
// Poodle's friendly page for a PHP error. php.ini prepends it to every request (auto_prepend_file)
// while Settings > Friendly errors is on. It draws nothing unless a script dies of an uncaught
// exception or a fatal error, and only where display_errors is on. Poodle rewrites this file.

if (PHP_SAPI !== 'cli' && !function_exists('poodle_error_page')) {
    function poodle_error_page($title, $message, $file, $line, $trace)
    {
        if (!ini_get('display_errors')) {
            return;
        }
        // What the script printed before it died is dropped, so the page stands on its own.
        while (ob_get_level() > 0) {
            ob_end_clean();
        }
        if (!headers_sent()) {
            http_response_code(500);
            header('Content-Type: text/html; charset=utf-8');
        }
        $e = function ($text) {
            return htmlspecialchars((string)$text, ENT_QUOTES, 'UTF-8');
        };
        // Poodle fills in the URL scheme of the chosen editor, so file:line opens in it.
        $editor = '__POODLE_EDITOR__';
        $where = $e($file) . ':' . (int)$line;
        if ($editor !== '' && $file !== '') {
            $path = str_replace('\\', '/', $file);
            $url = in_array($editor, array('phpstorm', 'webstorm', 'idea', 'pycharm'), true)
                ? $editor . '://open?file=' . rawurlencode($path) . '&line=' . (int)$line
                : $editor . '://file/' . $path . ':' . (int)$line;
            $where = '<a href="' . $e($url) . '">' . $where . '</a>';
        }
        echo '<!DOCTYPE html><html><head><meta charset="utf-8"><title>', $e($title), '</title><style>',
            'body{font:15px/1.5 system-ui,sans-serif;background:#f6f7f9;color:#1f2328;margin:0}',
            'main{max-width:860px;margin:48px auto;padding:24px 32px;background:#fff;border:1px solid #d8dee4;border-radius:10px}',
            'h1{font-size:20px;color:#b42318}pre{background:#f6f8fa;padding:12px;overflow:auto;font-size:13px}',
            '</style></head><body><main><h1>', $e($title), '</h1><p>', $e($message), '</p><p>', $where, '</p>';
        if ($trace !== '') {
            echo '<pre>', $e($trace), '</pre>';
        }
        echo '<p><small>Shown by Poodle because friendly errors are on (Settings).</small></p></main></body></html>';
    }

    set_exception_handler(function ($ex) {
        poodle_error_page('Uncaught ' . get_class($ex), $ex->getMessage(), $ex->getFile(), $ex->getLine(),
            $ex->getTraceAsString());
    });

    register_shutdown_function(function () {
        $error = error_get_last();
        if ($error !== null && in_array($error['type'], array(E_ERROR, E_PARSE, E_CORE_ERROR, E_COMPILE_ERROR), true)) {
            poodle_error_page('PHP fatal error', $error['message'], $error['file'], $error['line'], '');
        }
    });
}

#!/usr/bin/env bash
# Sourced by .ci/run (block "# servers: mail and sftp"): installs and starts the mail and SFTP servers
# the channel tests use, on 127.0.0.1 only, and exports their addresses for the tests.
apt-get install -y -qq postfix dovecot-imapd dovecot-pop3d dovecot-lmtpd openssh-server vsftpd >/dev/null
export FISCALIO_TEST_MAIL_USER=fiscal@fiscal.test FISCALIO_TEST_MAIL_PASSWORD=fiscal-mail-pw
export FISCALIO_TEST_SMTP_HOST=127.0.0.1 FISCALIO_TEST_SMTP_PORT=10025
export FISCALIO_TEST_IMAP_HOST=127.0.0.1 FISCALIO_TEST_IMAP_PORT=10143
export FISCALIO_TEST_SFTP_HOST=127.0.0.1 FISCALIO_TEST_SFTP_PORT=10022
export FISCALIO_TEST_SFTP_USER=fiscalsftp FISCALIO_TEST_SFTP_PASSWORD=fiscal-sftp-pw
export FISCALIO_TEST_FTP_HOST=127.0.0.1 FISCALIO_TEST_FTP_PORT=10021 FISCALIO_TEST_POP3_PORT=10110
export FISCALIO_TEST_POP3_USER=fiscalpop@fiscal.test
mkdir -p /etc/fiscalio-test /var/lib/fiscalio-mail
id vmail >/dev/null 2>&1 || useradd -r -d /var/lib/fiscalio-mail -s /usr/sbin/nologin vmail
chown vmail:vmail /var/lib/fiscalio-mail
printf "%s\n" "$FISCALIO_TEST_MAIL_USER:{PLAIN}$FISCALIO_TEST_MAIL_PASSWORD" "$FISCALIO_TEST_POP3_USER:{PLAIN}$FISCALIO_TEST_MAIL_PASSWORD" > /etc/fiscalio-test/mail-users
cat > /etc/fiscalio-test/dovecot.conf <<CONF
base_dir = /run/fiscalio-dovecot
listen = 127.0.0.1
protocols = imap pop3 lmtp
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login
mail_location = maildir:/var/lib/fiscalio-mail/%d/%n/Maildir
mail_uid = vmail
mail_gid = vmail
first_valid_uid = 0
namespace inbox {
  inbox = yes
  separator = .
}
passdb {
  driver = passwd-file
  args = scheme=PLAIN /etc/fiscalio-test/mail-users
}
userdb {
  driver = static
  args = uid=vmail gid=vmail home=/var/lib/fiscalio-mail/%d/%n
}
service imap-login {
  inet_listener imap {
    port = 10143
  }
  inet_listener imaps {
    port = 0
  }
}
service pop3-login {
  inet_listener pop3 {
    port = 10110
  }
  inet_listener pop3s {
    port = 0
  }
}
service lmtp {
  inet_listener lmtp {
    address = 127.0.0.1
    port = 10024
  }
}
service auth {
  inet_listener {
    address = 127.0.0.1
    port = 10026
  }
}
CONF
doveadm -c /etc/fiscalio-test/dovecot.conf stop >/dev/null 2>&1 || true
dovecot -c /etc/fiscalio-test/dovecot.conf
postconf -e "inet_interfaces = loopback-only" "inet_protocols = ipv4" "mydestination = localhost" \
  "virtual_mailbox_domains = fiscal.test" "virtual_transport = lmtp:inet:127.0.0.1:10024" \
  "smtpd_sasl_auth_enable = yes" "smtpd_sasl_type = dovecot" "smtpd_sasl_path = inet:127.0.0.1:10026" \
  "smtpd_tls_security_level = none" "smtpd_tls_auth_only = no" \
  "smtpd_relay_restrictions = permit_sasl_authenticated, reject_unauth_destination"
postconf -M "10025/inet=10025 inet n - n - - smtpd"
postfix stop >/dev/null 2>&1 || true
postfix start >/dev/null 2>&1
id "$FISCALIO_TEST_SFTP_USER" >/dev/null 2>&1 || useradd -m -s /bin/bash "$FISCALIO_TEST_SFTP_USER"
echo "$FISCALIO_TEST_SFTP_USER:$FISCALIO_TEST_SFTP_PASSWORD" | chpasswd
[ -f /etc/fiscalio-test/ssh_host_ed25519_key ] || ssh-keygen -q -t ed25519 -N '' -f /etc/fiscalio-test/ssh_host_ed25519_key
mkdir -p /run/sshd
cat > /etc/fiscalio-test/sshd_config <<CONF
ListenAddress 127.0.0.1:10022
HostKey /etc/fiscalio-test/ssh_host_ed25519_key
PidFile /run/fiscalio-sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
AllowUsers $FISCALIO_TEST_SFTP_USER
Subsystem sftp internal-sftp
CONF
[ -f /run/fiscalio-sshd.pid ] && kill "$(cat /run/fiscalio-sshd.pid)" 2>/dev/null || true
/usr/sbin/sshd -f /etc/fiscalio-test/sshd_config
# vsftpd: plain FTP for the same user (its home folder), passive ports 10030-10039
cat > /etc/fiscalio-test/vsftpd.conf <<CONF
listen=YES
listen_address=127.0.0.1
listen_port=10021
anonymous_enable=NO
local_enable=YES
write_enable=YES
seccomp_sandbox=NO
pasv_min_port=10030
pasv_max_port=10039
secure_chroot_dir=/var/run/vsftpd/empty
pam_service_name=vsftpd
CONF
mkdir -p /var/run/vsftpd/empty
[ -f /run/fiscalio-vsftpd.pid ] && kill "$(cat /run/fiscalio-vsftpd.pid)" 2>/dev/null || true
/usr/sbin/vsftpd /etc/fiscalio-test/vsftpd.conf & echo $! > /run/fiscalio-vsftpd.pid
